using NLog;
using Welsaria.Peldenor.Core.Configuration.Ets;
using Welsaria.Peldenor.Core.Library;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Products.SMode;
using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
    /// <summary>
    /// ETS device generator.
    /// </summary>
    internal class EtsDeviceGenerator
    {
        /// <summary>
        /// The log.
        /// </summary>
        static Logger LOG = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The parameter comparer.
        /// </summary>
        private static ParameterComparer PARAM_COMPARER = new ParameterComparer();

        /// <summary>
        /// The datapoint comparer.
        /// </summary>
        private static DatapointComparer DP_COMPARER = new DatapointComparer();

        /// <summary>
        /// Device to generate.
        /// </summary>
        private BusDevice m_device;

        /// <summary>
        /// ETS project manager.
        /// </summary>
        private IEtsProjectManager m_etsProjectManager;

        /// <summary>
        /// Device naming strategy.
        /// </summary>
        /// <value>The device naming strategy.</value>
        public IDeviceNamingStrategy DeviceNamingStrategy { get; set; } = new DefaultDeviceNamingStrategy();

        /// <summary>
        /// Group address naming strategy.
        /// </summary>
        /// <value>The group address naming strategy.</value>
        public IGroupAddressNamingStrategy GroupAddressNamingStrategy { get; set; }

        /// <summary>
        /// Occurs when parameter set.
        /// </summary>
        public event System.EventHandler<System.EventArgs> ParameterSet;

        /// <summary>
        /// Gets the active parameters.
        /// </summary>
        /// <value>The active parameters.</value>
        public IEnumerable<ConfigurableParameter> ActiveParameters { get; }

        /// <summary>
        /// Gets the active datapoints.
        /// </summary>
        /// <value>The active datapoints.</value>
        public IEnumerable<ConfigurableDatapoint> ActiveDatapoints { get; private set; }

        /// <summary>
        /// Occurs when datapoint linked.
        /// </summary>
        public event System.EventHandler<System.EventArgs> DatapointLinked;

        /// <summary>
        /// Collects the messages added by AddWarning; AddDeviceAsync clears it, so it holds the
        /// warnings of one device transfer.
        /// </summary>
        private List<string> m_warnings = new List<string>();

        public IEnumerable<string> Warnings
        {
            get
            {
                return m_warnings;
            }
        }
        /// <summary>
        /// Builds both lists at construction from the device as it is then, so later device changes
        /// are not seen unless GenerateGroupAddressesForTesting rebuilds the datapoints.
        /// </summary>
        public EtsDeviceGenerator(BusDevice device, IEtsProjectManager etsProjectManager)
        {
            m_device = device;
            m_etsProjectManager = etsProjectManager;
            this.GroupAddressNamingStrategy = new DefaultGroupAddressNamingStragegy(m_device);

            #region Parameters
            List<ConfigurableParameter> parameters = new List<ConfigurableParameter>();

            // The cast with "as" yields null for a product of another kind, and the lookup below
            // would then throw; the same holds for each channel extension.
            SModeProduct smodeProduct = m_device.Product.Extension as SModeProduct;
            foreach (BusParameter param in m_device.GetParameters(true))
            {
                // Dummy entries are skipped, so a parameter with only a dummy match is silently
                // left out rather than warned about.
                SModeParameter smodeProductParam =
                    smodeProduct.Parameters.FirstOrDefault(p => p.Parameter.Id == param.DefinitionId && !p.IsDummy);
                if (smodeProductParam != null)
                {
                    // Device-level parameters are keyed with a null channel; channel parameters
                    // use the function's channel so equal definitions in different channels stay
                    // apart.
                    ProductParameter productParameter =
                        m_device.Product.ProductParameters[ProductParameter.BuildKey(param.Definition, null)];
                    parameters.Add(new ConfigurableParameter(smodeProductParam.Sid, param.Value,
                        productParameter.Order, productParameter));
                }
            }

            // Taken once and used for both the parameter and datapoint passes so both see the same
            // set of functions.
            IReadOnlyCollection<BusFunction> configurableFunctions = m_device.GetConfigurableFunctions();
            foreach (BusFunction function in configurableFunctions)
            {
                SModeChannel smodeProductChannel = function.Channel.Extension as SModeChannel;
                foreach (BusParameter param in function.GetParameters(true))
                {
                    SModeParameter smodeProductParam =
                        smodeProductChannel.Parameters.FirstOrDefault(p => p.Parameter.Id == param.DefinitionId && !p.IsDummy);
                    if (smodeProductParam != null)
                    {
                        ProductParameter productParameter =
                            m_device.Product.ProductParameters[ProductParameter.BuildKey(param.Definition, function.Channel)];
                        parameters.Add(new ConfigurableParameter(smodeProductParam.Sid, param.Value,
                            productParameter.Order, productParameter));
                    }
                }
            }

            // List.Sort is not stable, so parameters sharing an Order may end up in any relative
            // order.
            parameters.Sort(PARAM_COMPARER);
            this.ActiveParameters = parameters;
            #endregion

            #region Datapoints
            List<ConfigurableDatapoint> datapoints = new List<ConfigurableDatapoint>();
            foreach (BusFunction function in configurableFunctions)
            {
                SModeChannel smodeProductChannel = function.Channel.Extension as SModeChannel;
                foreach (GroupAddress ga in function.GetGroupAddresses(false))
                {
                    // Is it a valid datapoint?
                    Datapoint dp = function.Channel.Type.Datapoints.FirstOrDefault(d => d.Id == ga.DatapointId);
                    if (dp != null)
                    {
                        foreach (SModeDatapoint sdp in smodeProductChannel.Datapoints.Where(d => d.Datapoint.Id == dp.Id))
                        {
                            // One group address can match several product datapoints; a pair of
                            // Sid and address is added only once, so duplicates from repeated
                            // addresses are dropped.
                            if (!datapoints.Any(d => d.Sid == sdp.Sid && d.GroupAddress.Address == ga.Address))
                            {
                                datapoints.Add(new ConfigurableDatapoint(sdp.Sid, ga, dp, function));
                            }
                        }
                    }
                }
            }

            // Senders are moved ahead of receivers; within each group the order is not kept
            // because the sort is unstable.
            datapoints.Sort(DP_COMPARER);
            this.ActiveDatapoints = datapoints;
            #endregion
        }

        /// <summary>
        /// Add the device
        /// </summary>
        /// <returns>The device async.</returns>
        public async Task AddDeviceAsync(string buildingPart, bool withConfigurationLoaded)
        {
            // Warnings start afresh with each device added, so those from the parameter and link
            // steps that follow belong to this device.
            m_warnings.Clear();

            SModeDevice physicalSmodeDevice = m_device.PhysicalDevice as SModeDevice;
            
            // The catalog entry is tried first and the product second; if neither gives a value
            // the transfer stops with H2PNotFoundException instead of adding a device with no
            // reference.
            string h2p = ((SModeCatalogEntry)m_device.CatalogProduct.Extension)?.H2p ?? ((SModeProduct)m_device.Product.Extension).H2p ??
                         throw new H2PNotFoundException("null");
            string orderNumber = ((SModeCatalogEntry)m_device.CatalogProduct.Extension)?.OrderNumber ??
                                  ((SModeProduct)m_device.Product.Extension).OrderNumber;
 
            // The device id string is the key every later set and link call uses, so this must
            // complete before SetParametersAsync or LinkDatapointsAsync.
            await m_etsProjectManager.AddDeviceAsync(
                    m_device.Id.ToString(),
                    h2p,
                    orderNumber,
                    this.DeviceNamingStrategy.GetName(m_device),
                    physicalSmodeDevice.Line.Address,
                    physicalSmodeDevice.Line.MainMediumType.ToString(),
                    physicalSmodeDevice.Ia.Value,
                    buildingPart,
                    withConfigurationLoaded
                ).ConfigureAwait(false);
        }

        /// <summary>
        /// Set the parameters
        /// </summary>
        /// <returns>The parameters.</returns>
        public async Task SetParametersAsync()
        {
            // Hack: sometimes communication failures occur for unknown reasons, we simply repeat each parameter to mitigate this issue

            if (m_device.Product.IsThirdParty)
            {
                await SetThirdPartyParametersAsync().ConfigureAwait(false);
            }
            else
            {
                // Every parameter is written twice; ParameterSet fires on each write, so a
                // listener counting progress sees twice the parameter count.
                for (var i = 0; i < 2; i++)
                {
                    foreach (var param in this.ActiveParameters)
                    {
                        await SetParameterAsync(param).ConfigureAwait(false);
                        ParameterSet?.Invoke(this, new System.EventArgs());
                    }
                }
            }
        }

        private async Task SetParameterAsync (ConfigurableParameter param)
        {
            try
            {
                // Only not-set and not-found failures become warnings; any other exception ends
                // the whole parameter pass.
                await m_etsProjectManager.SetParameterAsync(m_device.Id.ToString(), param.Sid, param.Value).ConfigureAwait(false);
            } catch (ParameterNotSetException ex)
            {
                AddWarning("Parameter could not be set: " + GetParameterDescription(param) + ", current: " + ex.Current + ", expected: " + ex.Expected);
            } catch (ParameterNotFoundException)
            {
                AddWarning("Parameter not found: " + GetParameterDescription(param));
            }
        }

        private string GetParameterDescription(ConfigurableParameter param)
        {
            StringBuilder parameterDescription = new StringBuilder();
            if (param.Parameter.Channel != null)
            {
                // Gives descriptions like "channelId/defId (sid)", or "defId (sid)" for a
                // device-level parameter.
                parameterDescription.Append(param.Parameter.Channel.Id).Append("/");
            }
            parameterDescription.Append(param.Parameter.Def.Id);
            parameterDescription.Append(" (").Append(param.Sid).Append(")");
            return parameterDescription.ToString();
        }

        /// <summary>
        /// Set the parameters of a third party device
        /// </summary>
        /// <returns>The parameters.</returns>
        public async Task SetThirdPartyParametersAsync()
        {
            // When using a third-party device the configuration may not be fully gathered upon client connection
            // therefore we might not have the right list of parameters
            // such situation is detected with ParameterNotFoundException, and the algorithm is then restarted.

            int nbIterations = 0;
            bool iterationWithError;
            // Keeps repeating the full pass while any parameter is not found, at most 20 passes;
            // ParameterSet fires only for writes that did not throw, so it may fire many times per
            // parameter.
            do {
                iterationWithError = false;

                foreach (var param in this.ActiveParameters)
                {
                    try
                    {
                        await m_etsProjectManager.SetParameterAsync(m_device.Id.ToString(), param.Sid, param.Value).ConfigureAwait(false);
                        ParameterSet?.Invoke(this, new System.EventArgs());
                    }
                    catch (ParameterNotFoundException)
                    {
                        iterationWithError = true;
                        if (nbIterations + 1 >= 20)
                        {
                            AddWarning("Parameter not found: " + GetParameterDescription(param));
                        }
                    }
                }
                nbIterations++;
            } while (iterationWithError && nbIterations < 20);

            // The checked pass that turns failures into warnings runs only when a pass found every
            // parameter; after 20 failing passes the last pass has already warned about each
            // parameter not found.
            if (!iterationWithError)
            {
                foreach (var param in this.ActiveParameters)
                {
                    await SetParameterAsync(param).ConfigureAwait(false);
                    ParameterSet?.Invoke(this, new System.EventArgs());
                }
            }
        }

        /// <summary>
        /// Fills each function's missing datapoints with made-up addresses counting from 1, then
        /// rebuilds ActiveDatapoints the same way as the constructor.
        /// </summary>
        public void GenerateGroupAddressesForTesting()
        {
            int nextAddress = 1;

            List<ConfigurableDatapoint> datapoints = new List<ConfigurableDatapoint>();
            IEnumerable<BusFunction> functions = m_device.GetConfigurableFunctions();
            foreach (BusFunction func in functions)
            {
                IReadOnlyCollection<GroupAddress> existingGroupAddresses = func.GetGroupAddresses(false);
                List<GroupAddress> newGroupAddresses = new List<GroupAddress>();
                foreach (Datapoint dp in func.GetDatapoints(null))
                {
                    // Only create a group address where none exists yet
                    if (!existingGroupAddresses.Any(ga => ga.FunctionId == func.Id && ga.DatapointId == dp.Id))
                    {
                        // The new addresses are only kept in this local list and not attached to
                        // the function.
                        newGroupAddresses.Add(new GroupAddress
                        {
                            Device = m_device,
                            Function = func,
                            DatapointId = dp.Id,
                            Address = nextAddress++
                        });
                    }
                }

                SModeChannel smodeProductChannel = func.Channel.Extension as SModeChannel;
                foreach (GroupAddress ga in existingGroupAddresses.Concat(newGroupAddresses))
                {
                    // Is it a valid datapoint?
                    Datapoint dp = func.Channel.Type.Datapoints.FirstOrDefault(d => d.Id == ga.DatapointId);
                    if (dp != null)
                    {
                        foreach (SModeDatapoint sdp in smodeProductChannel.Datapoints.Where(d => d.Datapoint.Id == dp.Id))
                        {
                            if (!datapoints.Any(d => d.Sid == sdp.Sid && d.GroupAddress.Address == ga.Address))
                            {
                                datapoints.Add(new ConfigurableDatapoint(sdp.Sid, ga, dp, func));
                            }
                        }
                    }
                }
            }

            datapoints.Sort(DP_COMPARER);
            this.ActiveDatapoints = datapoints;
        }

        /// <summary>
        /// Describes a configurable parameter.
        /// </summary>
        public class ConfigurableParameter
        {
            public ConfigurableParameter(string sid, string value, int order, ProductParameter param)
            {
                this.Sid = sid;
                this.Value = value;
                this.Order = order;
                this.Parameter = param;
            }

            /// <summary>
            /// Gets the SID identifier.
            /// </summary>
            /// <value>The sid.</value>
            public string Sid { get; }

            /// <summary>
            /// Gets the value.
            /// </summary>
            /// <value>The value.</value>
            public string Value { get; }

            /// <summary>
            /// Gets the user interface order.
            /// </summary>
            /// <value>The order.</value>
            public int Order { get; }

            /// <summary>
            /// The product parameter published in the catalog
            /// </summary>
            /// <value>The product parameter.</value>
            public ProductParameter Parameter { get; }
        }

        /// <summary>
        /// Describes a configurable datapoint.
        /// </summary>
        public class ConfigurableDatapoint
        {
            public ConfigurableDatapoint(string sid, GroupAddress ga, Datapoint datapoint, BusFunction function)
            {
                this.Sid = sid;
                this.GroupAddress = ga;
                this.Datapoint = datapoint;
                this.Function = function;
            }

            /// <summary>
            /// Gets the SID identifier.
            /// </summary>
            /// <value>The sid.</value>
            public string Sid { get; }

            /// <summary>
            /// Gets the group address.
            /// </summary>
            /// <value>The group address.</value>
            public GroupAddress GroupAddress { get; }

            /// <summary>
            /// Gets the datapoint.
            /// </summary>
            /// <value>The datapoint.</value>
            public Datapoint Datapoint { get; }

            /// <summary>
            /// Gets the function.
            /// </summary>
            /// <value>The function.</value>
            public BusFunction Function { get; }
        }

        /// <summary>
        /// Compare two configurable parameters based upon their order in the UI.
        /// </summary>
        private class ParameterComparer : Comparer<ConfigurableParameter>
        {
            public override int Compare(ConfigurableParameter x, ConfigurableParameter y)
            {
                // Subtraction is fine for ordinary UI orders but would overflow for orders far
                // apart near the int limits.
                return x.Order - y.Order;
            }
        }

        /// <summary>
        /// Compare two configurable datapoints so that "sender" type datapoints come first.
        /// </summary>
        private class DatapointComparer : Comparer<ConfigurableDatapoint>
        {
            public override int Compare(ConfigurableDatapoint x, ConfigurableDatapoint y)
            {
                // Send datapoints have priority over receive ones
                bool x_isSender = IsSendingDatapoint(x.Datapoint);
                bool y_isSender = IsSendingDatapoint(y.Datapoint);

                // Gives only two ranks, so any two senders or any two receivers compare equal.
                return x_isSender == y_isSender ? 0 : x_isSender ? -1 : 1;
            }
        }

        /// <summary>
        /// The default device naming strategy - simply using the device's name
        /// </summary>
        private class DefaultDeviceNamingStrategy: IDeviceNamingStrategy
        {
            /// <summary>
            /// Gets the name.
            /// </summary>
            /// <returns>The name.</returns>
            /// <param name="device">Device.</param>
            public string GetName(BusDevice device)
            {
                return device.Name;
            }
        }

        /// <summary>
        /// The default group address naming stragegy using device, function and datapoint names or ids
        /// </summary>
        private class DefaultGroupAddressNamingStragegy : IGroupAddressNamingStrategy
        {
            /// <summary>
            /// Device
            /// </summary>
            private BusDevice m_device;

            public DefaultGroupAddressNamingStragegy (BusDevice device)
            {
                this.m_device = device;
            }

            /// <summary>
            /// Gets the name.
            /// </summary>
            /// <returns>The name.</returns>
            /// <param name="address">Address.</param>
            public string GetName(GroupAddress address)
            {
                // A stored name wins; otherwise the name reads like "Device/Function/datapointId -
                // 5" for address 5.
                return address.Name ?? 
                    string.Format("{0}/{1}/{2} - {3}", 
                    m_device.Name, address.Function.Name, address.DatapointId, address.Address);
            }
        }

        /// <summary>
        /// Adds a warning.
        /// </summary>
        /// <param name="message">Message.</param>
        private void AddWarning(string message)
        {
            m_warnings.Add(message);
            LOG.Debug(message);
        }

        /// <summary>
        /// Link the datapoints
        /// </summary>
        /// <returns>The datapoints.</returns>
        public async Task LinkDatapointsAsync()
        {
            foreach (var dp in this.ActiveDatapoints)
            {
                try
                {
                    // Sid is parsed as an integer here, so a Sid that is not numeric throws a
                    // FormatException that is not caught and stops linking.
                    await m_etsProjectManager.LinkDatapointAsync(
                        m_device.Id.ToString(),
                        int.Parse(dp.Sid),
                        dp.GroupAddress.Address,
                        IsSendingDatapoint(dp.Datapoint),
                        IsTransmitDatapoint(dp.Datapoint),
                        this.GroupAddressNamingStrategy.GetName(dp.GroupAddress)
                    ).ConfigureAwait(false);
                    DatapointLinked?.Invoke(this, new System.EventArgs());
                }
                catch (DatapointNotFoundException)
                {
                    // Gives messages like "Datapoint not found: channelId/datapointId (sid)", and
                    // the remaining datapoints are still linked.
                    StringBuilder warningMessage = new StringBuilder("Datapoint not found: ").Append(dp.Function.Channel.Id).Append("/").Append(dp.Datapoint.Id).Append(" (").Append(dp.Sid).Append(")");
                    AddWarning(warningMessage.ToString());
                }
            }
        }

        /// <summary>
        /// Determines whether datapoint is a sender
        /// </summary>
        /// <returns><c>true</c> if is sending datapoint the specified dp; otherwise, <c>false</c>.</returns>
        /// <param name="dp">Dp.</param>
        private static bool IsSendingDatapoint(Datapoint dp)
        {
            // Only the exact O or OV flag values count as senders; any other combination is
            // treated as a receiver.
            return dp.Flags == DatapointFlag.O || dp.Flags == DatapointFlag.OV;
        }

        /// <summary>
        /// Determines whether is transmit datapoint the specified dp.
        /// </summary>
        /// <returns><c>true</c> if is transmit datapoint the specified dp; otherwise, <c>false</c>.</returns>
        /// <param name="dp">Dp.</param>
        private static bool IsTransmitDatapoint(Datapoint dp)
        {
            return dp.Flags == DatapointFlag.OV;
        }
    }
}
