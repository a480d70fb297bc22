using Welsaria.Peldenor.Core.Library;
using NLog;
using System;
using System.Data;
using System.Linq;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using Attribute = Welsaria.Peldenor.Core.Library.Commons.Attribute;
using Parameter = Welsaria.Peldenor.Core.Library.Commons.Parameter;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Design-time operations on bus functions. Every write that touches more than one row runs
    /// inside a database transaction, and a failure rolls back and rethrows.
    /// </summary>
    public static class BusFunctionDesigner
    {
        /// <summary>
        /// Sets up a newly created function from its channel type. It stores the direction, adds
        /// one row per parameter and attribute, and attaches the widget groups, all in one
        /// transaction.
        /// </summary>
        internal static void ApplyDefinition(int id, ChannelType def)
        {
            Db.BeginTrans();
            try
            {
                Db.Exec("update BUS_FUNCTION set FN_DIRECTION = " + (int)def.Direction + " where FN_ID = " + id);

                // The "where 1 = 0" filter returns no rows, so the recordset starts empty and is
                // used only to insert.
                using (DynaRecordset rc = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_PARAM where 1 = 0"))
                {
                    if (def.Parameters.Count > 0)
                    {
                        foreach (Parameter param in def.Parameters)
                        {
                            rc.AddNew();
                            rc["FN_ID"] = id;
                            rc["PRMD_ID"] = param.Id;
                            rc["PRM_VALUE"] = param.DefaultValue;
                            // New parameters start with the definition's default value and are
                            // inactive. Attributes below follow the same rule.
                            rc["PRM_ACTIVE"] = false;
                            rc.Update();
                        }
                    }
                }

                using (DynaRecordset rc = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_ATTRIBUTE where 1 = 0"))
                {
                    if (def.Attributes.Count > 0)
                    {
                        foreach (Attribute attr in def.Attributes)
                        {
                            rc.AddNew();
                            rc["FN_ID"] = id;
                            rc["ATTRD_ID"] = attr.Id;
                            rc["ATTR_VALUE"] = attr.Value;
                            rc["ATTR_ACTIVE"] = false;
                            rc.Update();
                        }
                    }
                }

                // Each widget group is bound to this function through the bus-function item type
                // and the function id.
                foreach (WidgetGroup grp in def.WidgetGroups)
                {
                    SelectedWidgetGroup swg = new SelectedWidgetGroup
                                                  {
                                                      ItemType = WidgetGroupItemType.BusFunction,
                                                      ItemId = id
                                                  };

                    WidgetGroupDesigner.ApplyDefinition(swg, grp);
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
        /// Modifies the given bus function by saving its state in the database.
        /// </summary>
        /// <param name="func">The bus function to modify.</param>
        public static void ModifyBusFunction(this BusFunction func)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }

            func.Save();
            // Saving first means the connected power devices receive the state that has just been
            // stored.
            StateChanged(func);
        }

        /// <summary>
        /// Changes the functional state of the given bus function.
        /// </summary>
        /// <param name="func">The bus function whose state must be changed.</param>
        /// <param name="state">The new state for the given bus function.</param>
        /// <returns>Returns a Boolean value indicating if the given bus function's state has changed.</returns>
        public static bool SetState(this BusFunction func,
                                    FunctionState state)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }

            // When the state is unchanged, nothing is written, no transaction is opened, and the
            // result is false.
            if (func.State != state)
            {
                func.State = state;
                Db.BeginTrans();
                try
                {
                    func.Save();
                    StateChanged(func);
                    Db.CommitTrans();
                }
                catch (Exception)
                {
                    Db.RollbackTrans();
                    throw;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies this function's state to every connected function of type Power. Connected
        /// functions of other types are left alone.
        /// </summary>
        private static void StateChanged(BusFunction busFunc)
        {
            foreach (var func in busFunc.GetConnectedFunctions())
            {
                if (func.FunctionType == FunctionType.Power)
                {
                    // The cast depends on FunctionType.Power being reported only by PowerDevice
                    // instances.
                    PowerDesigner.SetState((PowerDevice)func, busFunc.State);
                }
            }
        }

        /// <summary>
        /// Modifies the value and the activation status of the given parameter.
        /// </summary>
        /// <param name="param">The parameter to modify.</param>
        /// <param name="value">The new value for the given parameter.</param>
        /// <param name="active">The new activation status for the given parameter.</param>
        /// <returns>Returns a Boolean value indicating if the given parameter has been modified.</returns>
        public static bool ModifyParameter(this BusParameter param,
                                          string value,
                                          bool active)
        {
            if (param == null)
            {
                throw new ArgumentNullException("param");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // When neither the value nor the activation status differs, nothing is written and the
            // result is false.
            if (param.Value != value ||
                param.IsActive != active)
            {
                Db.BeginTrans();
                try
                {
                    param.Value = value;
                    param.IsActive = active;
                    param.Save();
                    // Parameters owned by a power device are only saved. The device-state updates
                    // below apply to bus parameters only.
                    if (param.ParentType != typeof(PowerDevice))
                    {
                        BusDevice busDev;
                        BusFunction busFunc = null;
                        // The parent is either the bus device itself or a bus function. For a bus
                        // function, the owning bus device is used.
                        if (param.Parent is BusDevice)
                        {
                            busDev = (BusDevice)param.Parent;
                        }
                        else
                        {
                            busFunc = (BusFunction)param.Parent;
                            busDev = (BusDevice)busFunc.Device;
                        }

                        switch (busDev.BusType)
                        {
                            case BusType.SMode:
                            case BusType.Modbus:
                            case BusType.Virtual:
                            case BusType.CBus:
                            case BusType.Zigbee:
                                // For these bus types, only a configurable parameter marks the
                                // device as unconfigured. SpaceLYnk, Unconfigurable and Extension
                                // keep their bus state.
                                if (param.Definition.IsConfigurable)
                                {
                                    busDev.SetBusState(BusDeviceBusState.Unconfigured, false);
                                }
                                break;
                            case BusType.SpaceLYnk:
                                break;
                            case BusType.Unconfigurable:
                                break;
                            case BusType.Extension:
                                break;
                        }

                        // On Modbus, a routable parameter also resets the communication state.
                        // This is separate from the bus-state rule above.
                        if (busDev.BusType == BusType.Modbus
                                && param.IsRoutable())
                        {
                            busDev.SetCommState(BusDeviceCommState.Unconfigured, false);
                        }
                    }
                    Db.CommitTrans();
                }
                catch (Exception)
                {
                    Db.RollbackTrans();
                    throw;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Modifies the value and the activation status of the given attribute.
        /// </summary>
        /// <param name="attr">The attribute to modify.</param>
        /// <param name="value">The new value for the given attribute.</param>
        /// <param name="active">The new activation status for the given attribute.</param>
        /// <returns>Returns a Boolean value indicating if the given attribute has been modified.</returns>
        internal static bool ModifyAttribute(this BusAttribute attr, 
                                             string value,
                                             bool active)
        {
            // This method has no null checks and opens no transaction of its own. It writes only
            // when the value or the activation status differs.
            if (attr.Value != value ||
                attr.IsActive != active)
            {
                attr.Value = value;
                attr.IsActive = active;
                attr.Save();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies a preset's parameter values and records its id. Returns true only when
        /// activation was computed here and the device composition changed, which means the
        /// extension must be resent.
        /// </summary>
        public static bool ApplyPreset(this IFunction func, 
                                       ChannelTypePreset preset, 
                                       ActivationProcessor processor = null, 
                                       bool computeActivation = true)
        {
            // A bus function gets a processor for its bus device. Any other function is cast to
            // PowerDevice, and that cast throws if it is not one.
            ActivationProcessor CreateProcessor()
            {
                if (func is BusFunction)
                {
                    return new ActivationProcessor((BusDevice)func.Device);
                }

                return new ActivationProcessor((PowerDevice)func);
            }

            if (func == null)
            {
                throw new ArgumentNullException("func");
            }

            bool requireExtensionResend = false;

            // Only non-power functions may drop their preset, which sets PresetId to null.
            if (preset == null &&
                func is PowerDevice)
            {
                throw new ArgumentNullException("preset", "A power device must always have a preset");
            }

            Db.BeginTrans();
            try
            {
                if (preset == null)
                {
                    func.PresetId = null;
                }
                else
                {
                    // When a processor is passed in but computeActivation is false, the values are
                    // only staged in that processor. Computing and committing are then left to the
                    // caller.
                    if (computeActivation ||
                        processor != null)
                    {
                        ActivationProcessor prc = processor ?? CreateProcessor();
                        var prcParams = prc.ProcessingParameters;
                        foreach (ChannelTypePresetParameter presetParam in preset.Parameters)
                        {
                            BusParameter param = func.GetParameter(presetParam.Parameter.Id, false);
                            // Processing parameters are keyed by the product parameter's Key, not
                            // by the preset parameter id.
                            ProcessingParameter procParam = prcParams[param.ProductParameter.Key];
                            procParam.Value = presetParam.Value;
                            prc.AddUpdatedParameter(param.ProductParameter);
                        }
                        if (computeActivation)
                        {
                            // Activation must be computed before the composition check and before
                            // Commit, so the check sees the new result.
                            prc.ComputeActivation(true);
                            requireExtensionResend = prc.HasDeviceCompositionChanged();
                            prc.Commit();
                        }
                    }
                    else
                    {
                        // Without a processor, each value is written directly and the parameter
                        // keeps its current activation status.
                        foreach (ChannelTypePresetParameter presetParam in preset.Parameters)
                        {
                            BusParameter param = func.GetParameter(presetParam.Parameter.Id, false);
                            param.ModifyParameter(presetParam.Value, param.IsActive);
                        }
                    }

                    func.PresetId = preset.Id;
                }
                func.Save();
                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }

            return requireExtensionResend;
        }

        /// <summary>
        /// Activates or deactivates the given bus function.
        /// </summary>
        /// <param name="func">The bus function to modify.</param>
        /// <param name="active">Indicates it the given bus function is active or not.</param>
        public static void SetActive(this BusFunction func,
                                    bool active)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }

            Db.BeginTrans();
            try
            {
                // This runs only when the function goes from active to inactive. The installation
                // is notified, and panel connections and link memberships are removed before the
                // flag is saved.
                if (!active &&
                    func.IsActive)
                {
                    func.Device.Installation.OnFunctionDeactivated(func);
                    foreach (PanelConnector pnl in func.GetPanelConnectors())
                    {
                        pnl.DeleteConnection(func, true);
                    }
                    foreach (Link lnk in func.GetLinks())
                    {
                        LinkDesigner.DeleteMember(lnk, lnk.GetMember(func), true);
                    }
                }
                func.IsActive = active;
                func.Save();
                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Synchronizes, if required, this bus function with its channel type.
        /// </summary>
        /// <param name="func">The bus function to update. It will be updated only if its <see cref="BusFunction.ChannelRev"/> is currently
        /// lower than the revision of its channel type.</param>
        internal static bool SyncWithLibrary(this BusFunction func)
        {
            // Runs only when the stored revision is older than the channel type's revision, and
            // opens no transaction of its own. Returns true when an upgrade was applied.
            if (func.ChannelRev < func.Channel.Type.Revision)
            {
                LOG.Info("Upgrading function {0}-{1} from revision {2} to {3}", 
                    func.Id, func.DeviceId, func.ChannelRev, func.Channel.Type.Revision);

                // Updates the parameters.
                var currentParameters = func.GetAllParameters();
                var definitionParameters = func.Channel.Type.Parameters;
                // The recordset holds this function's existing rows. Only definition ids that are
                // still missing get a new row, with the default value.
                using (DynaRecordset rc = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_PARAM where FN_ID = " + func.Id))
                {
                    foreach (Parameter param in definitionParameters)
                    {
                        if (!currentParameters.ContainsKey(param.Id))
                        {
                            rc.AddNew();
                            rc["FN_ID"] = func.Id;
                            rc["PRMD_ID"] = param.Id;
                            rc["PRM_VALUE"] = param.DefaultValue;
                            rc.Update();
                        }
                    }
                }

                // Parameters whose definition id no longer exists in the channel type are deleted.
                foreach (string defId in currentParameters.Keys)
                {
                    if (!definitionParameters.Any(p => p.Id == defId))
                    {
                        BusParameter param = currentParameters[defId];
                        param.Delete();
                    }
                }

                // Updates the attributes.
                var currentAttributes = func.GetAllAttributes();
                var definitionAttributes = func.Channel.Type.Attributes;
                using (DynaRecordset rc = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_ATTRIBUTE where FN_ID = " + func.Id))
                {
                    foreach (Attribute attr in definitionAttributes)
                    {
                        if (!currentAttributes.ContainsKey(attr.Id))
                        {
                            rc.AddNew();
                            rc["FN_ID"] = func.Id;
                            rc["ATTRD_ID"] = attr.Id;
                            rc["ATTR_VALUE"] = attr.Value;
                            rc.Update();
                        }
                    }
                }
                foreach (string defId in currentAttributes.Keys)
                {
                    if (!definitionAttributes.Any(a => a.Id == defId))
                    {
                        BusAttribute attr = currentAttributes[defId];
                        attr.Delete();
                    }
                }

                // Deletes unexisting datapoints.
                {
                    // Ids are quoted and joined, for example 'a','b'. When the channel type has no
                    // datapoints, the clause is empty and no datapoint or group-address rows are
                    // deleted.
                    string datapointClause = String.Join(",", func.Channel.Type.Datapoints.Select(a => Db.Str(a.Id)));
                    if (datapointClause.Length > 0)
                    {
                        Db.Exec("delete from DATAPOINT where FN_ID = " + func.Id + " and DP_ID not in (" + datapointClause + ")");
                        Db.Exec("delete from GROUP_ADDRESS where FN_ID = " + func.Id + " and DP_ID not in (" + datapointClause + ")");
                    }
                }

                // Deletes unexisting sections.
                {
                    // As with datapoints, an empty section list deletes no sections.
                    string sectionClause = String.Join(",", func.Channel.Type.Sections.Select(s => Db.Str(s.Id)));
                    if (sectionClause.Length > 0)
                    {
                        Db.Exec("delete from BUS_FUNCTION_SECTION where FN_ID = " + func.Id + " and SECT_ID not in (" + sectionClause + ")");
                    }
                }

                // Removes the widget groups otherwise the rule about widget type to widget group mapping might be broken.
                WidgetGroupDesigner.UpdateWidgetGroups(func, func.Channel.Type.WidgetGroups);

                // The revision is copied last, together with the direction, and saved in the same
                // Save call. A function therefore reaches the new revision only after the steps
                // above have run.
                func.Direction = func.Channel.Type.Direction;
                func.ChannelRev = func.Channel.Type.Revision;
                func.Save();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets a Boolean value indicating if this bus function is an autonomous actuator.
        /// </summary>
        /// <param name="func">The bus function to test.</param>
        /// <returns>Returns true of the given bus function is an autonomous actuator,
        /// otherwise, false.</returns>
        public static bool IsAutonomousActuator(this BusFunction func)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }

            // The attribute is read from the device, not the function, keyed as "autonomous-" plus
            // the channel id. Any non-null value, including "0", counts as autonomous.
            return GetAttributeValue((BusDevice)func.Device, "autonomous-" + func.Channel.Id) != null;
        }

        /// <summary>
        /// Gets a Boolean value indicating if this bus function is a meter.
        /// </summary>
        /// <param name="func">The bus function to test.</param>
        /// <returns>Returns true of the given bus function is a meter,
        /// otherwise, false.</returns>
        public static bool IsMeter(this BusFunction func)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }

            string val = func.GetAttributeValue("meter");
            // A missing attribute or the value "0" means the function is not a meter. Any other
            // value, including an empty string, means it is.
            return val != null && val != "0";
        }

        internal static string GetDatapointUnit(this BusFunction func,
                                                Datapoint datapoint)
        {
            // The unit parameter id is the datapoint id followed by "-unit". For example,
            // datapoint "dp1" reads parameter "dp1-unit".
            return func.GetParameterValue(datapoint.Id + "-unit");
        }

        /// <summary>
        /// Gets the value of a parameter of this bus function by the id of its definition.
        /// </summary>
        /// <param name="paramId">The id of the parameter.</param>
        /// <returns>Returns the value of the parameter having the given identifier</returns>
        internal static string GetParameterValue(this BusFunction func,
                                                 string paramId)
        {
            // Returns null when the function has no parameter with this id.
            BusParameter bp = func.GetParameter(paramId, true);
            if (bp != null)
            {
                return bp.Value;
            }
            return null;
        }

        /// <summary>
        /// Gets the value of an attribute of this bus function by the id of its definition.
        /// </summary>
        /// <param name="attrId">The id of the attribute.</param>
        /// <returns>Returns the value of the attribute having the given identifier</returns>
        internal static string GetAttributeValue(this BusFunction func,
                                                 string attrId)
        {
            BusAttribute ba = func.GetAttribute(attrId, true);
            if (ba != null)
            {
                return ba.Value;
            }
            return null;
        }
        /// <summary>
        /// Device-level counterpart, used for attributes and parameters stored on the bus device
        /// itself.
        /// </summary>
        private static string GetParameterValue(BusDevice dev,
                                                string paramId)
        {
            BusParameter bp = dev.GetParameter(paramId, true);
            if (bp != null)
            {
                return bp.Value;
            }
            return null;
        }

        private static string GetAttributeValue(BusDevice dev,
                                                string attrId)
        {
            BusAttribute ba = dev.GetAttribute(attrId, true);
            if (ba != null)
            {
                return ba.Value;
            }
            return null;
        }

        private static readonly Logger LOG = NLog.LogManager.GetCurrentClassLogger();
    }
}
