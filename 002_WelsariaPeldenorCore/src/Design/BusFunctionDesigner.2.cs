using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Model.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Methods affecting a bus function
    /// </summary>
    public static class BusFunctionDesigner
    {
        private static NLog.Logger LOG = NLog.LogManager.GetCurrentClassLogger();

        #region DIL

        /// <summary>
        /// Copies a library definition onto a freshly created function: its direction, one inactive
        /// row per parameter and per attribute, and its widget groups. Inserts are not checked for
        /// existing rows, so it should only be used on a function that has none yet.
        /// </summary>
        internal static void ApplyDefinition(int id, ChannelType def)
        {
            // Note: this is a transactional method and it must be handled as such
            Db.BeginTrans();
            try
            {
                // Copy definition
                Db.Exec("update BUS_FUNCTION set FN_DIRECTION = " + (int)def.Direction + " where FN_ID = " + id);
                // The "where 1 = 0" query returns no rows and only opens the table for inserting
                // new records.
                using (DynaRecordset parameters = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_PARAM where 1 = 0"))
                {
                    if (def.Parameters.Count > 0)
                        foreach (Parameter p in def.Parameters)
                        {
                            parameters.AddNew();
                            parameters["FN_ID"] = id;
                            parameters["PRMD_ID"] = p.Id;
                            parameters["PRM_VALUE"] = p.DefaultValue;
                            // New parameters start inactive with their default value, so nothing
                            // is marked active until the user or the activation logic changes it.
                            parameters["PRM_ACTIVE"] = false;
                            parameters.Update();
                        }
                }
                using (DynaRecordset attributes = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_ATTRIBUTE where 1 = 0"))
                {
                    if (def.Attributes.Count > 0)
                        foreach (Core.Library.Commons.Attribute a in def.Attributes)
                        {
                            attributes.AddNew();
                            attributes["FN_ID"] = id;
                            attributes["ATTRD_ID"] = a.Id;
                            attributes["ATTR_VALUE"] = a.Value;
                            attributes["ATTR_ACTIVE"] = false;
                            attributes.Update();
                        }
                }
                foreach (WidgetGroup wg in def.WidgetGroups)
                {
                    SelectedWidgetGroup swg = new SelectedWidgetGroup()
                    {
                        ItemType = WidgetGroupItemType.BusFunction,
                        ItemId = id
                    };
                    WidgetGroupDesigner.ApplyDefinition(swg, wg);
                }

                // Commit
                Db.CommitTrans();
            }
            catch (Exception)
            {
                // Cancel everything
                Db.RollbackTrans();
                // Rethrowing after the rollback lets the caller see the failure, and no partial
                // definition stays in the database.
                throw;
            }
        }

        #endregion //DIL
        #region Menu functions

        /// <summary>
        /// Modify the given bus function
        /// </summary>
        /// <param name="func"></param>
        public static void ModifyBusFunction(this BusFunction func)
        {
            // Save changes
            func.Save();

            // Perform attached changes
            StateChanged(func);
        }

        #endregion //Menu functions
        #region State

        /// <summary>
        /// Change the state of the function
        /// </summary>
        /// <param name="func"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static bool SetState(this BusFunction func, FunctionState state)
        {
            // Change only if different from current
            if (func.State != state)
            {
                // Change state in pointed element
                func.State = state;

                // Save changes
                Db.BeginTrans();
                try
                {
                    // The state is assigned before the transaction opens, so after a rollback the
                    // object in memory keeps the new state while the database keeps the old one.
                    func.Save();

                    // Perform attached changes
                    StateChanged(func);

                    // Commit
                    Db.CommitTrans();
                }
                catch (Exception)
                {
                    // Cancel everything
                    Db.RollbackTrans();
                    throw;
                }

                // Return result
                return true;
            }
            // False means the state was already equal and nothing was saved or propagated.
            return false;
        }

        /// <summary>
        /// Handle attached changes after a bus function changes its state
        /// </summary>
        /// <param name="busFunc"></param>
        private static void StateChanged(BusFunction busFunc)
        {
            // Look for the connected functions of the proper type
            foreach (IFunction func in busFunc.GetConnectedFunctions())
                switch (func.FunctionType)
                {
                    // Only connected power devices follow the bus function's state, and other
                    // function types are left untouched.
                    case FunctionType.Power:
                        PowerDesigner.SetState((PowerDevice)func, busFunc.State);
                        break;
                }
        }

        #endregion //State
        /// <summary>
        /// Modify a bus function's parameter
        /// </summary>
        /// <param name="param"></param>
        /// <param name="value"></param>
        /// <param name="active"></param>
        /// <returns></returns>
        public static bool ModifyParameter(this BusParameter param, string value, bool active)
        {
            // Change only if different from current
            if ((param.Value != value) || (param.IsActive != active))
            {
                // Save changes
                Db.BeginTrans();
                try
                {
                    param.Value = value;
                    param.IsActive = active;
                    param.Save();

                    // Invalidate programmed configuration for the device
                    if (param.ParentType != typeof(PowerDevice))
                    {
                        BusDevice busDev;
                        BusFunction busFunc = null;
                        // A parameter belongs either to a bus device directly or to one of its
                        // functions, and in the second case the owning device is reached through
                        // the function.
                        if (param.Parent is BusDevice)
                            busDev = (BusDevice)param.Parent;
                        else
                        {
                            busFunc = (BusFunction)param.Parent;
                            busDev = (BusDevice)busFunc.Device;
                        }
                        switch (busDev.BusType)
                        {
                            // For these bus types only configurable parameters force the device
                            // back to unconfigured, because a change to a non-configurable one
                            // needs no reprogramming.
                            case BusType.SMode:
                            case BusType.DoorIO:
                            case BusType.ExtIO:
                                if (param.Definition.IsConfigurable)
                                    BusDeviceDesigner.SetBusState(busDev, BusDeviceBusState.Unconfigured);
                                break;
                            // On Modbus any parameter change marks communication as unconfigured,
                            // whether or not the parameter is configurable.
                            case BusType.Modbus:
                                BusDeviceDesigner.SetCommState(busDev, BusDeviceCommState.Unconfigured);
                                break;
                        }
                    }

                    // Commit
                    Db.CommitTrans();
                }
                catch (Exception)
                {
                    // Cancel everything
                    Db.RollbackTrans();
                    throw;
                }

                // Return result
                return true;
            }
            // False means the value and the activation flag already matched, so no write and no
            // invalidation took place.
            return false;
        }

        /// <summary>
        /// Modify a bus function's attribute
        /// </summary>
        /// <param name="attr"></param>
        /// <param name="value"></param>
        /// <param name="active"></param>
        /// <returns></returns>
        internal static bool ModifyAttribute(this BusAttribute attr, string value, bool active)
        {
            // Change only if different from current
            if ((attr.Value != value) || (attr.IsActive != active))
            {
                // Save changes
                attr.Value = value;
                attr.IsActive = active;
                // This path opens no transaction and invalidates nothing, so it relies on the
                // caller for both.
                attr.Save();

                // Return result
                return true;
            }
            return false;
        }

        /// <summary>
        /// Modifies a function's parameters according to a preset and, optionally, sets parameter activations
        /// </summary>
        /// <param name="func"></param>
        /// <param name="preset"></param>
        /// <param name="processor"></param>
        public static bool ApplyPreset(this IFunction func, ChannelTypePreset preset, ActivationProcessor processor = null, bool computeActivation = true)
        {
            // Builds an activation processor from the bus device for a bus function, or from the
            // power device itself otherwise.
            ActivationProcessor CreateProcessor()
            {
                if (func is BusFunction)
                    return new ActivationProcessor((BusDevice)func.Device);
                else
                    return new ActivationProcessor((PowerDevice)func);
            }

            // Start assuming the device composition hasn't changed
            bool composChanged = false;

            // A power device can't have its preset removed
            if ((preset == null) && (func is PowerDevice))
                throw new ArgumentNullException("preset", "A power device must always have a preset");

            // A null preset clears the preset id and leaves parameter values unchanged.
            Db.BeginTrans();
            try
            {
                // Copy preset if not removed
                if (preset == null)
                {
                    func.PresetId = null;
                }
                else
                {
                    // Update the function's activation (if not already provided)
                    if (computeActivation || (processor != null))
                    {
                        ActivationProcessor proc = processor ?? CreateProcessor();
                        var defPars = proc.ProcessingParameters;
                        foreach (ChannelTypePresetParameter pp in preset.Parameters)
                        {
                            BusParameter param = func.GetParameter(pp.Parameter.Id, false);
                            // This assumes every preset parameter exists on the function and in
                            // the processor's parameter set, otherwise a null or missing-key
                            // exception rolls everything back.
                            ProcessingParameter pParam = defPars[param.ProductParameter.Key];
                            pParam.Value = pp.Value;
                            proc.AddUpdatedParameter(param.ProductParameter);
                        }
                        if (computeActivation)
                        {
                            proc.ComputeActivation(true);
                            composChanged = proc.HasDeviceCompositionChanged();
                            // Save changed activatios
                            proc.Commit();
                        }
                    }

                    // Copy preset parameters
                    else
                        foreach (ChannelTypePresetParameter pp in preset.Parameters)
                        {
                            BusParameter param = func.GetParameter(pp.Parameter.Id, false);
                            ModifyParameter(param, pp.Value, param.IsActive);
                        }

                    // Set preset id
                    func.PresetId = preset.Id;
                }

                // Save function data
                func.Save();
                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                // The whole preset application is undone if any parameter fails.
                throw;
            }

            // Return whether the device changed its composition
            return composChanged;
        }

        /// <summary>
        /// Active the indicated function and deactivates unused WidgetGroups
        /// </summary>
        /// <param name="func"></param>
        /// <param name="active"></param>
        public static void SetActive(this BusFunction func, bool active)
        {
            // Save the new active state
            Db.BeginTrans();
            try
            {
                // Warn about the deactivation changes and remove all links referring to this function
                if (!active && func.IsActive)
                {
                    // Deactivation is announced and the panel connections and link memberships are
                    // removed before the flag changes, so they do not remain referring to an
                    // inactive function. Reactivating does not restore them.
                    func.Device.Installation.OnFunctionDeactivated(func);
                    foreach (PanelConnector conn in func.GetPanelConnectors())
                        PanelDesigner.DeleteConnection(conn, func, true);
                    foreach (Link l in func.GetLinks())
                        LinkDesigner.DeleteMember(l, l.GetMember(func), true);
                }

                // Save function activation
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
        /// Update a bus function to the latest available revision of its definition
        /// </summary>
        /// <param name="func"></param>
        /// <returns>True if the function had to be upgraded</returns>
        internal static bool SyncWithLibrary(this BusFunction func)
        {
            // The upgrade runs only when the stored revision is older than the library's, so
            // calling it again after an upgrade does nothing.
            if (func.ChannelRev < func.Channel.Type.Revision)
            {
                LOG.Info("Upgrading function {0}-{1} from revision {2} to {3}", func.Id, func.DeviceId, func.ChannelRev, func.Channel.Type.Revision);
                IReadOnlyDictionary<string, BusParameter> pars = func.GetAllParameters();
                var parDefs = func.Channel.Type.Parameters;
                // Only parameters missing from the function are added, with their defaults, and
                // existing values are kept.
                using (DynaRecordset parameters = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_PARAM where FN_ID = " + func.Id))
                {
                    foreach (Parameter pDef in parDefs)
                        if (!pars.ContainsKey(pDef.Id))
                        {
                            parameters.AddNew();
                            parameters["FN_ID"] = func.Id;
                            parameters["PRMD_ID"] = pDef.Id;
                            parameters["PRM_VALUE"] = pDef.DefaultValue;
                            parameters.Update();
                        }
                }
                // Parameters whose definition no longer exists are deleted. The collection taken
                // before the inserts holds only the old ones.
                foreach (string defId in pars.Keys)
                    if (!parDefs.Any(p => p.Id == defId))
                    {
                        BusParameter param = pars[defId];
                        param.Delete();
                    }
                var attrs = func.GetAllAttributes();
                var attrDefs = func.Channel.Type.Attributes;
                using (DynaRecordset attributes = Db.InsertNoAutoIncrement("select * from BUS_FUNCTION_ATTRIBUTE where FN_ID = " + func.Id))
                {
                    foreach (Core.Library.Commons.Attribute aDef in attrDefs)
                        if (!attrs.ContainsKey(aDef.Id))
                        {
                            attributes.AddNew();
                            attributes["FN_ID"] = func.Id;
                            attributes["ATTRD_ID"] = aDef.Id;
                            attributes["ATTR_VALUE"] = aDef.Value;
                            attributes.Update();
                        }
                }
                foreach (string defId in attrs.Keys)
                    if (!attrDefs.Any(a => a.Id == defId))
                    {
                        BusAttribute attr = attrs[defId];
                        attr.Delete();
                    }

                // When the new definition lists no datapoints or sections, the deletes are skipped
                // entirely, so nothing is removed rather than everything.
                string sqlIds = string.Join(",", func.Channel.Type.Datapoints.Select(a => Db.Str(a.Id)));
                if (sqlIds.Length > 0)
                {
                    Db.Exec("delete from DATAPOINT where FN_ID = " + func.Id + " and DP_ID not in (" + sqlIds + ")");
                    Db.Exec("delete from GROUP_ADDRESS where FN_ID = " + func.Id + " and DP_ID not in (" + sqlIds + ")");
                }
                sqlIds = string.Join(",", func.Channel.Type.Sections.Select(s => Db.Str(s.Id)));
                if (sqlIds.Length > 0)
                    Db.Exec("delete from BUS_FUNCTION_SECTION where FN_ID = " + func.Id + " and SECT_ID not in (" + sqlIds + ")");

                WidgetGroupDesigner.UpdateWidgetGroups(func, func.Channel.Type.WidgetGroups);

                func.Direction = func.Channel.Type.Direction;
                // The revision is stored last, so a failure before the save leaves the function
                // eligible for another upgrade. No transaction is opened here, so atomicity
                // depends on the caller.
                func.ChannelRev = func.Channel.Type.Revision;
                func.Save();

                return true;
            }
            return false;
        }

        /// <summary>
        /// Tell whether the specified function is an autonomous actuator
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public static bool IsAutonomousActuator(this BusFunction func)
        {
            // The check reads a device-level attribute keyed by this channel's id. Any value, even
            // "0", counts as autonomous.
            return GetAttributeValue((BusDevice)func.Device, "autonomous-" + func.Channel.Id) != null;
        }

        /// <summary>
        /// Tell whether the specified function is considered a meter
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public static bool IsMeter(this BusFunction func)
        {
            string val = GetAttributeValue(func, "meter");
            // A missing attribute or "0" means not a meter, and any other value means it is a
            // meter.
            return val != null && val != "0";
        }

        /// <summary>
        /// Returns the unit defined by the indicated datapoint of a function. A null value means the datapoint does not have a unit configured.
        /// </summary>
        /// <param name="func"></param>
        /// <param name="datapoint"></param>
        /// <returns></returns>
        internal static string GetDatapointUnit(this BusFunction func, Datapoint datapoint)
        {
            // For example, datapoint "temp" reads parameter "temp-unit".
            return GetParameterValue(func, datapoint.Id + "-unit");
        }

        /// <summary>
        /// Returns the value of the indicated parameter, or null when undefined
        /// </summary>
        /// <param name="paramId"></param>
        /// <returns></returns>
        internal static string GetParameterValue(this BusFunction func, string paramId)
        {
            BusParameter param = func.GetParameter(paramId);
            return param == null ? null : param.Value;
        }

        /// <summary>
        /// Returns the value of the indicated attribute, or null when undefined
        /// </summary>
        /// <param name="attrId"></param>
        /// <returns></returns>
        internal static string GetAttributeValue(this BusFunction func, string attrId)
        {
            BusAttribute attr = func.GetAttribute(attrId);
            return attr == null ? null : attr.Value;
        }

        private static string GetParameterValue(BusDevice dev, string paramId)
        {
            BusParameter param = dev.GetParameter(paramId);
            return param == null ? null : param.Value;
        }

        private static string GetAttributeValue(BusDevice dev, string attrId)
        {
            BusAttribute attr = dev.GetAttribute(attrId);
            return attr == null ? null : attr.Value;
        }
    }
}
