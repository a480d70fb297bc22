/*
 * Wraps one bus device for Zigbee configuration. GetDatapoints and GetParameters read the device's
 * configurable functions and parameters and map them onto their Zigbee definitions. ApplySuccess
 * and ApplyFailure then record the outcome as bus and comm states inside a database transaction.
 */
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Products.Zigbee;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Configuration.Zigbee
{
    public class ZigbeeConfigurator
    {
        private readonly BusDevice m_device;

        public ZigbeeConfigurator(BusDevice device)
        {
            m_device = device;
        }

        /// <summary>
        /// Builds one entry per distinct Zigbee bus id, collecting every group address of every
        /// configurable function that maps to that bus id. For example, two functions whose
        /// addresses both resolve to bus id 5 yield one entry holding both addresses. An address is
        /// dropped if its datapoint is missing from the channel type or has no Zigbee mapping on
        /// the channel.
        /// </summary>
        public IReadOnlyList<ZigbeeConfigurableDatapoint> GetDatapoints()
        {
            var functions = m_device.GetConfigurableFunctions();
            var datapointList = new List<ZigbeeConfigurableDatapoint>();

            foreach (var func in functions)
            {
                var ch = func.Channel.Extension as ZigbeeChannel;
                foreach (var ga in func.GetGroupAddresses(false))
                {
                    // only dealing with denormalized channels at the moment
                    // when we have normalized channels we need to do some lookup trickery here
                    var dp = func.Channel.Type.Datapoints.FirstOrDefault(a => a.Id == ga.DatapointId);
                    if (dp != null)
                    {
                        var zigbeeDp = ch.Datapoints.FirstOrDefault(a => a.Datapoint.Id == dp.Id);
                        if (zigbeeDp != null)
                        {
                            // A linear search reuses an existing entry, so the list keeps each bus
                            // id once, in the order it first appears.
                            var configurableDp = datapointList.FirstOrDefault(a => a.Id == zigbeeDp.BusId);
                            if (configurableDp == null)
                            {
                                configurableDp = new ZigbeeConfigurableDatapoint(zigbeeDp.BusId);
                                datapointList.Add(configurableDp);
                            }
                            configurableDp.AddGroupAddress(ga);
                        }
                    }
                }
            }
            return datapointList;
        }

        /// <summary>
        /// Device-level parameters are collected first, then per-function parameters. Only those
        /// whose Zigbee definition is marked configurable are included. Values are parsed as
        /// integers, so a non-numeric value throws a FormatException.
        /// </summary>
        public IReadOnlyList<ZigbeeConfigurableParameter> GetParameters()
        {
            var parameterList = new List<ZigbeeConfigurableParameter>();
            var product = m_device.Product.Extension as ZigbeeProduct;

            foreach (var param in m_device.GetParameters(true))
            {
                var zigbeeParam = product.Parameters.FirstOrDefault(a => a.Parameter.Id == param.DefinitionId);
                if (zigbeeParam != null && zigbeeParam.Parameter.IsConfigurable)
                {
                    var par = m_device.Product.ProductParameters[ProductParameter.BuildKey(param.Definition, null)];
                    var value = int.Parse(param.Value);
                    var configurableParam = new ZigbeeConfigurableParameter(zigbeeParam, value);
                    // An endpoint of 0 is treated as unset, so the configurable parameter keeps
                    // whatever endpoint it was constructed with.
                    if (zigbeeParam.EndPoint != 0)
                    {
                        configurableParam.EndPoint = zigbeeParam.EndPoint; // device / factory endpoint
                    }
                    parameterList.Add(configurableParam);
                }
            }

            var functions = m_device.GetConfigurableFunctions();
            foreach (var func in functions)
            {
                var zigbeeChannel = func.Channel.Extension as ZigbeeChannel;
                foreach (var param in func.GetParameters(true))
                {
                    var zigbeeParam = zigbeeChannel.Parameters.FirstOrDefault(a => a.Parameter.Id == param.DefinitionId);
                    if (zigbeeParam != null && zigbeeParam.Parameter.IsConfigurable)
                    {
                        var par = m_device.Product.ProductParameters[ProductParameter.BuildKey(param.Definition, func.Channel)];
                        var value = int.Parse(param.Value);
                        var configurableParam = new ZigbeeConfigurableParameter(zigbeeParam, value);
                        // The parameter's own endpoint wins, then the channel's, and otherwise it
                        // stays unset. For example, a parameter endpoint of 0 with a channel
                        // endpoint of 2 gives endpoint 2.
                        if (zigbeeParam.EndPoint != 0)
                        {
                            configurableParam.EndPoint = zigbeeParam.EndPoint; // factory endpoint
                        }
                        else if (zigbeeChannel.EndPoint != 0)
                        {
                            configurableParam.EndPoint = zigbeeChannel.EndPoint; // device / channel endpoint
                        }
                        parameterList.Add(configurableParam);
                    }
                }
            }
            return parameterList;
        }

        /// <summary>
        /// Both state changes happen in one transaction. Any exception rolls both back and is
        /// rethrown, so bus and comm state are never left half-updated.
        /// </summary>
        public void ApplySuccess()
        {
            Db.BeginTrans();
            try
            {
                BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Configured, false);
                BusDeviceDesigner.SetCommState(m_device, BusDeviceCommState.Configured, true);
                Db.CommitTrans();
            }
            catch
            {
                Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Mirrors ApplySuccess, setting both states to Unconfigured under the same
        /// commit-or-rollback rule.
        /// </summary>
        public void ApplyFailure()
        {
            Db.BeginTrans();
            try
            {
                BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Unconfigured, false);
                BusDeviceDesigner.SetCommState(m_device, BusDeviceCommState.Unconfigured, true);
                Db.CommitTrans();
            }
            catch
            {
                Db.RollbackTrans();
                throw;
            }
        }
    }
}
