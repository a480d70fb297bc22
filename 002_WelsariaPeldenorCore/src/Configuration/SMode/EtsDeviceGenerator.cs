/*
 * Turns a bus device's parameter values and group addresses into ETS parameter writes and
 * group-object links, and sends them through an IEtsProjectManager. The constructor builds both
 * work lists once. ActiveParameters holds device- and function-level values that map to a
 * non-dummy S-mode entry, sorted by product order, with Optimus dimming overrides appended at the
 * end. ActiveDatapoints holds entries deduplicated per Sid and address, with sending datapoints
 * first. AddDeviceAsync, SetParametersAsync and LinkDatapointsAsync then consume these lists, and
 * GenerateGroupAddressesForTesting can replace the datapoint list. Failures become entries in
 * Warnings, which only AddDeviceAsync clears, and ParameterSet/DatapointLinked fire per processed
 * item so callers can track progress.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products.SMode;
using Welsaria.Peldenor.Core.Configuration.Ets;
using Welsaria.Peldenor.Core.Design;
using NLog;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
    internal class EtsDeviceGenerator
    {
        /// <summary>
        /// One value to write into ETS: the Sid it is addressed by, the value, the product order
        /// used for sorting, and the product parameter used for warning text.
        /// </summary>
        public class ConfigurableParameter
        {
            public ConfigurableParameter(string sid, string value, int order, Library.Products.ProductParameter param)
            {
                Sid = sid;
                Value = value;
                Order = order;
                this.Parameter = param;
            }

            public string Sid { get; }
            public string Value { get; }
            public int Order { get; }
            public Library.Products.ProductParameter Parameter { get; }
        }

        /// <summary>
        /// One link between an S-mode Sid and a group address; the datapoint's flags decide the
        /// send/transmit options and the function supplies the channel for warnings.
        /// </summary>
        public class ConfigurableDatapoint
        {
            public ConfigurableDatapoint(string sid, GroupAddress ga, Datapoint datapoint, BusFunction function)
            {
                Sid = sid;
                GroupAddress = ga;
                Datapoint = datapoint;
                Function = function;
            }

            public string Sid { get; }
            public GroupAddress GroupAddress { get; }
            public Datapoint Datapoint { get; }
            public BusFunction Function { get; }
        }

        private class ParameterComparer : Comparer<ConfigurableParameter>
        {
            /// <summary>
            /// Ascending by Order: for orders 5 and 2 the result is 3, so the second parameter
            /// sorts first.
            /// </summary>
            public override int Compare(ConfigurableParameter x, ConfigurableParameter y) => x.Order - y.Order;
        }

        private class DatapointComparer : Comparer<ConfigurableDatapoint>
        {
            /// <summary>
            /// Puts sending datapoints before non-sending ones. For example, x sending and y not
            /// gives -1, so x comes first; equal kinds give 0, and because List.Sort is unstable
            /// their relative order is not preserved.
            /// </summary>
            public override int Compare(ConfigurableDatapoint x, ConfigurableDatapoint y)
            {
                var xIsSending = IsSendingDatapoint(x.Datapoint);
                var yIsSending = IsSendingDatapoint(y.Datapoint);

                if (xIsSending == yIsSending)
                    return 0;

                if (xIsSending == false)
                    return 1;
                else
                    return -1;
            }
        }

        private class DefaultDeviceNamingStrategy : IDeviceNamingStrategy
        {
            public string GetName(BusDevice device)
            {
                return device.Name;
            }
        }

        private class DefaultGroupAddressNamingStragegy : IGroupAddressNamingStrategy
        {
            private readonly BusDevice m_device;

            public DefaultGroupAddressNamingStragegy(BusDevice device)
            {
                m_device = device;
            }

            public string GetName(GroupAddress address)
            {
                // Falls back to "device/function/datapoint - address" when the address has no name
                // of its own, e.g. "Hall/Dimmer/5 - 2049".
                return address.Name ?? $"{m_device.Name}/{address.Function.Name}/{address.DatapointId} - {address.Address}";
            }
        }

        public IDeviceNamingStrategy DeviceNamingStrategy { get; set; } = new DefaultDeviceNamingStrategy();
        /// <summary>
        /// Assigned in the constructor so the default can see the device; callers may replace it
        /// before LinkDatapointsAsync.
        /// </summary>
        public IGroupAddressNamingStrategy GroupAddressNamingStrategy { get; set; }

        public IEnumerable<ConfigurableParameter> ActiveParameters { get; }
        public IEnumerable<ConfigurableDatapoint> ActiveDatapoints { get; private set; }
        /// <summary>
        /// Exposes the live list, so its content changes as later calls add or clear warnings.
        /// </summary>
        public IEnumerable<string> Warnings => m_warnings;

        public event EventHandler<EventArgs> ParameterSet;
        public event EventHandler<EventArgs> DatapointLinked;

        private readonly List<string> m_warnings = new List<string>();

        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();

        private readonly BusDevice m_device;
        private readonly IEtsProjectManager m_etsProjectManager;

        private static readonly ParameterComparer PARAM_COMPARER = new ParameterComparer();
        private static readonly DatapointComparer DP_COMPARER = new DatapointComparer();

        public EtsDeviceGenerator(BusDevice device, IEtsProjectManager etsProjectManager)
        {
            m_device = device;
            m_etsProjectManager = etsProjectManager;
            GroupAddressNamingStrategy = new DefaultGroupAddressNamingStragegy(m_device);

            var activeParameters = new List<ConfigurableParameter>();
            // Assumes the product extension is an SModeProduct; any other type gives null here and
            // fails on the first device parameter below.
            var dataProduct = m_device.Product.Extension as SModeProduct;

            // parameters
            foreach (var param in m_device.GetParameters(true))
            {
                // Only the first non-dummy S-mode entry for a definition is used; parameters
                // without one are not written at all.
                var sp = dataProduct.Parameters.FirstOrDefault(p => p.Parameter.Id == param.DefinitionId && !p.IsDummy);
                if (sp != null)
                {
                    // Device-level parameters are looked up with a null channel, channel
                    // parameters below with their channel, so the keys of the two kinds stay
                    // distinct.
                    var productParam = m_device.Product.ProductParameters[Library.Products.ProductParameter.BuildKey(param.Definition, null)];
                    // IP configuration parameters are addressed by their definition id instead of
                    // the S-mode Sid.
                    var sid = m_etsProjectManager.IsIpConfigParameter(param.DefinitionId) ? param.DefinitionId : sp.Sid;
                    var configurableParameter = new ConfigurableParameter(sid, param.Value, productParam.Order, productParam);
                    activeParameters.Add(configurableParameter);
                }
            }

            var functions = m_device.GetConfigurableFunctions();

            foreach (var func in functions)
            {
                var parameterData = func.Channel.Extension as SModeChannel;

                // parameters
                foreach (var param in func.GetParameters(true))
                {
                    var sp = parameterData.Parameters.FirstOrDefault(p => p.Parameter.Id == param.DefinitionId && !p.IsDummy);
                    if (sp != null)
                    {
                        var productParam = m_device.Product.ProductParameters[Library.Products.ProductParameter.BuildKey(param.Definition, func.Channel)];
                        var configurableParameter = new ConfigurableParameter(sp.Sid, param.Value, productParam.Order, productParam);
                        activeParameters.Add(configurableParameter);
                    }
                }
            }

            // Sorting happens before the Optimus overrides are added, so those overrides stay at
            // the end and are written after the values they replace.
            activeParameters.Sort(PARAM_COMPARER);

            CustomizeOptimusParameters(activeParameters);

            ActiveParameters = activeParameters;

            // datapoints; iterate over functions to be able to access data of the function
            var configurableDataPoints = new List<ConfigurableDatapoint>();
            foreach (var func in functions)
            {
                var parameterData = func.Channel.Extension as SModeChannel;

                // datapoints
                foreach (var ga in func.GetGroupAddresses())
                {
                    // Group addresses whose datapoint id is not defined by the channel type are
                    // skipped.
                    var datapoint = func.Channel.Type.Datapoints.FirstOrDefault(d => d.Id == ga.DatapointId);
                    if (datapoint != null)
                    {
                        // One group address can be linked to several Sids when the channel defines
                        // several S-mode entries for the same datapoint.
                        foreach (var dp in parameterData.Datapoints.Where(d => d.Datapoint.Id == datapoint.Id))
                        {
                            // ensure there are no duplicates
                            if (!configurableDataPoints.Any(d => d.Sid == dp.Sid && d.GroupAddress.Address == ga.Address))
                                configurableDataPoints.Add(new ConfigurableDatapoint(dp.Sid, ga, datapoint, func));
                        }
                    }
                }
            }

            // sort: sending datapoints should always have priority (e.g. 4f -> "Alarm offset"/"Alarm" is displayed in Wall Mounted Control Panel)
            configurableDataPoints.Sort(DP_COMPARER);

            ActiveDatapoints = configurableDataPoints;
        }

        private void CustomizeOptimusParameters(List<ConfigurableParameter> activeParameters)
        {
            // Only dimming masters are customized: the two master channels and then the 2×2
            // extension channels, six checks in all.
            if(OptimusDesigner.IsOptimusMaster(m_device) && OptimusDesigner.GetMasterType(m_device) == OptimusMasterType.Dim)
            {
                // the master function and the master's extension functions should be disabled if they are not being used by a slave
                // functions need to be explicitly disabled for the 'unbound parameters hack' to work
                for(int masterChannel = 1; masterChannel <= 2; ++masterChannel)
                {
                    var funcId = OptimusDesigner.GetMasterChannelId(masterChannel, "dim");
                    var paramId = OptimusDesigner.GetMasterChannelFunctionParamId(masterChannel);
                    DisableOptimusDimmingChannel(funcId, paramId, activeParameters);
                }

                for(int masterChannel = 1; masterChannel <= 2; ++masterChannel)
                {
                    for(int extensionChannel = 1; extensionChannel <= 2; ++extensionChannel)
                    {
                        var funcId = OptimusDesigner.GetExtensionChannelId(masterChannel, extensionChannel, "dim");
                        var paramId = funcId;
                        DisableOptimusDimmingChannel(funcId, paramId, activeParameters);
                    }
                }
            }
        }

        private void DisableOptimusDimmingChannel(string funcId, string paramId, List<ConfigurableParameter> activeParameters)
        {
            // The returned function is used directly, so each computed id must exist on the
            // device.
            var dimFunc = m_device.GetFunction(funcId);
            // Overrides only functions that are active but not connected to any slave.
            if (dimFunc.IsActive && dimFunc.IsConnected == false)
            {
                // An override is added only when the parameter is already in the list, reusing its
                // Sid and product parameter.
                var param = activeParameters.FirstOrDefault(a => a.Parameter.Def.Id == paramId);
                if (param != null)
                    activeParameters.Add(new ConfigurableParameter(param.Sid, "0", int.MaxValue, param.Parameter));
            }
        }

        public async Task AddDeviceAsync(string buildingPart, bool withConfigurationLoaded, bool withSerialNumber)
        {
            // Clearing here makes Warnings cover one device run, so anything collected by earlier
            // parameter or link calls is lost.
            m_warnings.Clear();

            // Assumes the physical device is an SModeDevice; its line, individual address and
            // serial number are passed on below.
            var sDevice = m_device.PhysicalDevice as SModeDevice;
            // If there is an update version, use it, it always contains all information
            var h2p = (((SModeCatalogEntry)m_device.CatalogProduct.Extension)?.H2p
                       ?? ((SModeProduct)m_device.Product.Extension).H2p
                       ?? throw new H2PNotFoundException("null"));
            var orderNumber = (((SModeCatalogEntry)m_device.CatalogProduct.Extension)?.OrderNumber
                               ?? ((SModeProduct)m_device.Product.Extension).OrderNumber);

            // The serial number is sent only when requested, and withConfigurationLoaded is passed
            // through unchanged.
            await m_etsProjectManager.AddDeviceAsync(m_device.Id.ToString(), h2p, orderNumber,
                                             DeviceNamingStrategy.GetName(m_device),
                                             sDevice.Line.Address,
                                             sDevice.Line.MainMediumType.ToString(),
                                             sDevice.Ia.Value,
                                             withSerialNumber ? sDevice.Sn : null,
                                             buildingPart,
                                             withConfigurationLoaded).ConfigureAwait(false);
        }
        
        public async Task SetParametersAsync()
        {
            // Third-party products use the retry loop; all others get two full passes, so each
            // parameter is written twice and ParameterSet fires twice per parameter.
            if(m_device.Product.IsThirdParty)
                await SetThirdPartyParametersAsync().ConfigureAwait(false);
            else
            {
                // using multiple iterations because of template logic restrictions on projects with multiple templates
                for (int nb = 0; nb < 2; ++nb)
                {
                    foreach (var param in ActiveParameters)
                    {
                        await SetParameterAsync(param).ConfigureAwait(false);
                        ParameterSet?.Invoke(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Turns the two expected ETS failures into warnings so one bad parameter does not stop the
        /// rest; any other exception propagates.
        /// </summary>
        private async Task SetParameterAsync(ConfigurableParameter param)
        {
            try
            {
                await m_etsProjectManager.SetParameterAsync(m_device.Id.ToString(), param.Sid, param.Value).ConfigureAwait(false);
            }
            catch(ParameterNotSetException e)
            {
                AddWarning("Parameter could not be set: " + GetParameterDescription(param) + ", current: " + e.Current + ", expected: " + e.Expected);
            }
            catch(ParameterNotFoundException)
            {
                AddWarning("Parameter not found: " + GetParameterDescription(param));
            }
        }

        private static string GetParameterDescription(ConfigurableParameter param)
        {
            // Produces "channel/definition (sid)", e.g. "ch2/brightness (14)", or just "definition
            // (sid)" for device-level parameters.
            var sb = new StringBuilder();
            if (param.Parameter.Channel != null)
                sb.Append(param.Parameter.Channel.Id).Append("/");
            sb.Append(param.Parameter.Def.Id);
            sb.Append(" (").Append(param.Sid).Append(")");

            return sb.ToString();
        }

        public async Task SetThirdPartyParametersAsync()
        {
            // Counts finished passes that had an error; the loop allows at most 20 passes.
            int nbIterations = 0;
            bool iterationWithError = false;
            do
            {
                iterationWithError = false;
                // Only ParameterNotFoundException is retried; any other exception, including
                // ParameterNotSetException, leaves the method immediately.
                foreach (ConfigurableParameter param in ActiveParameters)
                {
                    try
                    {
                        await m_etsProjectManager.SetParameterAsync(m_device.Id.ToString(), param.Sid, param.Value).ConfigureAwait(false);
                        // Fires only for writes that succeeded in this pass, so a parameter that
                        // is retried can raise the event several times.
                        ParameterSet?.Invoke(this, new EventArgs());
                    }
                    catch (ParameterNotFoundException)
                    {
                        // should only throw of the parameters are not found because of dependency errors (if group objects are not linked yet)
                        iterationWithError = true;
                        // On the last pass, each parameter still not found is reported
                        if (nbIterations + 1 >= 20)
                            AddWarning("Parameter not found: " + GetParameterDescription(param));
                    }
                }
            } while (iterationWithError && ++nbIterations < 20);

            // If the 20th pass still failed, no final pass runs; that pass has already warned about
            // each parameter not found.
            if (iterationWithError == false)
            {
                // the last iteration was successful
                // refresh the warnings in case of a parameter not being found again
                foreach (ConfigurableParameter param in ActiveParameters)
                {
                    // A successful loop is followed by one more full write through
                    // SetParameterAsync, which also reports ParameterNotSetException as a warning.
                    await SetParameterAsync(param).ConfigureAwait(false);
                    ParameterSet?.Invoke(this, new EventArgs());
                }
            }
        }

        public void GenerateGroupAddressesForTesting()
        {
            // Numbering is shared across all functions, so if function A lacks two datapoints and
            // B lacks one, they get 1, 2 and 3.
            int address = 1;
            var configurableDataPoints = new List<ConfigurableDatapoint>();
            foreach (var func in m_device.GetConfigurableFunctions())
            {
                var groupAddresses = func.GetGroupAddresses();

                // add defaults (number after "/" will increase)
                List<GroupAddress> newAddresses = new List<GroupAddress>();
                foreach (var channelDp in func.GetDatapoints())
                {
                    // A datapoint counts as covered when any existing group address of this
                    // function refers to it.
                    if (groupAddresses.Any(ga => ga.FunctionId == func.Id && ga.DatapointId == channelDp.Id) == false)
                    {
                        // The new addresses exist only in the resulting datapoint list; they are
                        // not stored on the function.
                        newAddresses.Add(new GroupAddress{ Device = m_device, Function = func, DatapointId = channelDp.Id, Address = address++ });
                    }
                }

                // configure group addresses
                var channelData = func.Channel.Extension as SModeChannel;
                foreach (var ga in groupAddresses.Concat(newAddresses))
                {
                    var datapoint = func.Channel.Type.Datapoints.FirstOrDefault(d => d.Id == ga.DatapointId);
                    if (datapoint != null)
                    {
                        foreach (var dp in channelData.Datapoints.Where(d => d.Datapoint.Id == datapoint.Id))
                        {
                            // ensure there are no duplicates
                            if (!configurableDataPoints.Any(d => d.Sid == dp.Sid && d.GroupAddress.Address == ga.Address))
                                configurableDataPoints.Add(new ConfigurableDatapoint(dp.Sid, ga, datapoint, func));
                        }
                    }
                }
            }

            // sort: sending datapoints should always have priority (e.g. 4f -> "Alarm offset"/"Alarm" is displayed in Wall Mounted Control Panel)
            configurableDataPoints.Sort(DP_COMPARER);

            // Replaces the list built by the constructor, so LinkDatapointsAsync links these
            // addresses instead.
            ActiveDatapoints = configurableDataPoints;
        }

        public async Task LinkDatapointsAsync()
        {
            foreach (var dp in ActiveDatapoints)
            {
                try
                {
                    await m_etsProjectManager.LinkDatapointAsync(
                        m_device.Id.ToString(), 
                        int.Parse(dp.Sid),
                        dp.GroupAddress.Address,
                        IsSendingDatapoint(dp.Datapoint),
                        IsTransmitDatapoint(dp.Datapoint),
                        GroupAddressNamingStrategy.GetName(dp.GroupAddress)).ConfigureAwait(false);
                    // Fires only after a successful link; not-found datapoints produce a warning
                    // instead.
                    DatapointLinked?.Invoke(this, new EventArgs());
                }
                catch (DatapointNotFoundException)
                {
                    var warning = new StringBuilder("Datapoint not found: ").Append(dp.Function.Channel.Id).Append("/").Append(dp.Datapoint.Id)
                        .Append(" (").Append(dp.Sid).Append(")");
                    AddWarning(warning.ToString());
                }
            }
        }

        private void AddWarning(string message)
        {
            // Each warning is kept for the caller and also logged at debug level.
            m_warnings.Add(message);
            LOG.Debug(message);
        }

        private static bool IsSendingDatapoint(Datapoint dp)
        {
            // Exact comparison: only the flag values O or OV count as sending, and any other flag
            // value does not.
            return dp.Flags == DatapointFlag.O || dp.Flags == DatapointFlag.OV;
        }

        private static bool IsTransmitDatapoint(Datapoint dp)
        {
            // Only OV marks a datapoint as transmitting, so every transmitting datapoint is also a
            // sending one.
            return dp.Flags == DatapointFlag.OV;
        }
    }
}
