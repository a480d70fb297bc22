/*
 * Extension methods that create, edit and link power devices against their library definitions and
 * connected bus functions. Creation sets the device's product, inserts one inactive parameter row
 * and one attribute row per definition of the first channel's type, applies a preset, then runs an
 * ActivationProcessor to compute and commit activation. Syncing and copying between a device and a
 * function run inside a DB.Db transaction that is rolled back and rethrown on any exception.
 * Parameter value changes go through an ActivationProcessor. The processor is committed by
 * whichever method created it. Grouping follows shared LE_ID rows in LINK_ELEC_MEMBER_POWER_DEVICE
 * recursively to find every linked power device.
 */
using System;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Model.DB;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Welsaria.Peldenor.Core.Library.Catalog;
using NLog;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommonAttribute = Welsaria.Peldenor.Core.Library.Commons.Attribute;

namespace Welsaria.Peldenor.Core.Design
{
    public static class PowerDesigner
    {
        #region Create

        internal static void ApplyDefinition(this PowerDevice device, Product def)
        {
            device.Product = def;
            // The device is saved before ApplyChannelType inserts child rows keyed by FN_ID =
            // dev.Id.
            device.Save();
            // Only the first channel's type is applied; First() throws if the product has no
            // channels.
            ApplyChannelType(device, def.Channels.First().Type);
            // Falls back to the first preset when none is flagged default; throws if the device
            // has no presets.
            ChannelTypePreset preset = device.Presets.FirstOrDefault(p => p.IsDefault) ?? device.Presets.First();
            BusFunctionDesigner.ApplyPreset(device, preset, null, false);
            // No processor was passed to ApplyPreset above, so activation for the new rows is
            // computed and committed by this fresh processor afterwards.
            var proc = new ActivationProcessor(device);
            proc.ComputeActivation(false);
            proc.Commit();
        }

        private static void ApplyChannelType(PowerDevice dev, ChannelType def)
        {
            dev.Direction = def.Direction;
            dev.Save();

            // The "where 1 = 0" query returns no rows; the recordset only serves to append new
            // rows with the table's columns.
            using (var rds = DB.Db.InsertNoAutoIncrement("select * from POWER_DEVICE_PARAM where 1 = 0"))
            {
                if (def.Parameters.Count > 0)
                {
                    foreach (Parameter parameter in def.Parameters)
                    {
                        rds.AddNew();
                        rds["FN_ID"] = dev.Id;
                        rds["PRMD_ID"] = parameter.Id;
                        rds["PRM_VALUE"] = parameter.DefaultValue;
                        // Rows start inactive; the ActivationProcessor run in ApplyDefinition sets
                        // the real activation later.
                        rds["PRM_ACTIVE"] = false;
                        rds.Update();
                    }
                }
            }

            using (var rds = DB.Db.InsertNoAutoIncrement("select * from POWER_DEVICE_ATTRIBUTE where 1 = 0"))
            {
                if (def.Attributes.Count > 0)
                {
                    foreach (CommonAttribute attribute in def.Attributes)
                    {
                        rds.AddNew();
                        rds["FN_ID"] = dev.Id;
                        rds["ATTRD_ID"] = attribute.Id;
                        rds["ATTR_VALUE"] = attribute.Value;
                        rds["ATTR_ACTIVE"] = false;
                        rds.Update();
                    }
                }
            }
        }

        #endregion

        #region Edit

        /// <summary>
        /// Returns true only when the state differed and the device was written through
        /// DeviceDesigner.ModifyDevice; an equal state writes nothing and returns false.
        /// </summary>
        public static bool SetCablingState(this PowerDevice pow, FunctionState state)
        {
            if (state != pow.CablingState)
            {
                pow.CablingState = state;
                DeviceDesigner.ModifyDevice(pow);
                return true;
            }
            return false;
        }

        public static bool SetState(this PowerDevice pow, FunctionState state)
        {
            if (state != pow.State)
            {
                pow.State = state;
                DeviceDesigner.ModifyDevice(pow);
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Unlike the state setters, this writes the device even when the panel is unchanged.
        /// </summary>
        public static void SetPanel(this PowerDevice pow, Domain panel)
        {
            pow.Panel = panel;
            DeviceDesigner.ModifyDevice(pow);
        }

        /// <summary>
        /// Runs only when the stored ChannelRev is older than the channel type's Revision, and
        /// returns whether it ran. It adds missing parameter and attribute rows with library
        /// defaults and deletes rows whose definitions are gone. It also drops datapoint rows not
        /// in the type and records the new revision, so a second call returns false.
        /// </summary>
        internal static bool SyncWithLibrary(this PowerDevice pow)
        {
            if (pow.ChannelRev < pow.Channel.Type.Revision)
            {
                DB.Db.BeginTrans();
                try
                {
                    IReadOnlyDictionary<string, BusParameter> pcps = pow.GetAllParameters();
                    ObservableCollection<Parameter> cccps = pow.Channel.Type.Parameters;
                    using (var rds = DB.Db.InsertNoAutoIncrement("select * from POWER_DEVICE_PARAM where 1 = 0"))
                    {
                        foreach (Parameter parameter in cccps)
                        {
                            // The dictionary is keyed by definition id, which is why it is
                            // compared with the library parameter's Id.
                            if (!pcps.ContainsKey(parameter.Id))
                            {
                                rds.AddNew();
                                rds["FN_ID"] = pow.Id;
                                rds["PRMD_ID"] = parameter.Id;
                                rds["PRM_VALUE"] = parameter.DefaultValue;
                                rds.Update();
                            }
                        }
                    }
                    // Second pass: any stored parameter whose definition id no longer appears in
                    // the channel type is deleted.
                    foreach (string defId in pcps.Keys)
                    {
                        if (!cccps.Any(p => p.Id == defId))
                        {
                            BusParameter param = pcps[defId];
                            param.Delete();
                        }
                    }

                    IReadOnlyDictionary<string, BusAttribute> pcas = pow.GetAllAttributes();
                    ObservableCollection<CommonAttribute> cccas = pow.Channel.Type.Attributes;
                    using (var rds = DB.Db.InsertNoAutoIncrement("select * from POWER_DEVICE_ATTRIBUTE where 1 = 0"))
                    {
                        foreach (CommonAttribute attribute in cccas)
                        {
                            if (!pcas.ContainsKey(attribute.Id))
                            {
                                rds.AddNew();
                                rds["FN_ID"] = pow.Id;
                                rds["ATTRD_ID"] = attribute.Id;
                                rds["ATTR_VALUE"] = attribute.Value;
                                rds.Update();
                            }
                        }
                    }
                    foreach (string defId in pcas.Keys)
                    {
                        if (!cccas.Any(a => a.Id == defId))
                        {
                            BusAttribute attribute = pcas[defId];
                            attribute.Delete();
                        }
                    }

                    // Builds a comma-separated list of the type's datapoint ids, each passed
                    // through DB.Db.Str; two datapoints give a two-item list.
                    string dpIds = string.Join(",", pow.Channel.Type.Datapoints.Select(dp => DB.Db.Str(dp.Id)));
                    // With no datapoints the list is empty, no delete is issued, and existing
                    // datapoint rows are kept.
                    if (dpIds.Length > 0)
                    {
                        DB.Db.Exec($"delete from POWER_DEVICE_DATAPOINT where FN_ID = {pow.Id} and DP_ID not in ({dpIds})");
                    }

                    // The revision is recorded only after all rows are reconciled, inside the same
                    // transaction.
                    pow.ChannelRev = pow.Channel.Type.Revision;
                    pow.Save();

                    var proc = new ActivationProcessor(pow);
                    proc.ComputeActivation(false);
                    proc.Commit();

                    DB.Db.CommitTrans();
                } catch (Exception)
                {
                    DB.Db.RollbackTrans();
                    throw;
                }
                return true;
            }
            return false;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Checks run in order (direction, power-device type, then optionally datapoints) and the
        /// first failure is returned. A function with Functional direction skips the direction
        /// check.
        /// </summary>
        public static ConnectabilityStatus IsConnectable(this PowerDevice pow, BusFunction func, bool checkDatapoints = false)
        {
            if (func.Direction != FunctionDirection.Functional && pow.Direction != func.Direction)
            {
                return ConnectabilityStatus.IncompatibleDirections;
            }

            if (!IsConnectable(pow.GetPowerDeviceType(), func.GetConnectablePowerDevices()))
            {
                return ConnectabilityStatus.IncompatiblePowerDeviceType;
            }

            if (checkDatapoints)
            {
                IReadOnlyCollection<Datapoint> dps = func.GetDatapoints(null);
                foreach (Datapoint powDp in pow.GetDatapoints(null))
                {
                    // Every connectable datapoint of the device needs a function datapoint with
                    // the same MainCC and the same IsOutput, otherwise the pair is incompatible.
                    if (powDp.IsConnectable
                        && !dps.Any(dp => dp.MainCC == powDp.MainCC && dp.IsOutput == powDp.IsOutput))
                    {
                        return ConnectabilityStatus.IncompatibleDatapoints;
                    }
                }
            }

            return ConnectabilityStatus.Connectable;
        }

        internal static bool IsConnectable(string powerDeviceType, IEnumerable<string> connectablePowerDevices)
        {
            if (powerDeviceType == null)
            {
                // Function doesn't care
                return true;
            }
            // A device that declares a type cannot connect to a function that lists no connectable
            // types.
            if (connectablePowerDevices == null)
            {
                return false;
            }

            return connectablePowerDevices.Any(type => type == powerDeviceType);
        }

        internal static string GetPowerDeviceType(this PowerDevice pow)
        {
            return pow.GetParameter("power-device-type", true)?.Value;
        }

        internal static IEnumerable<string> GetConnectablePowerDevices(this BusFunction func)
        {
            // The attribute value is split on single spaces, so "A B" yields A and B; a missing
            // attribute yields null.
            return func.GetAttribute("connectable-power-devices", true)?.Value.Split(' ');
        }

        internal static IEnumerable<string> GetConnectablePowerDevices(this CatalogChannel channel)
        {
            return LibraryManager.GetConnectablePowerDevices(channel);
        }

        /// <summary>
        /// Copies the power device's preset (matched by Semantic) and its parameter values onto the
        /// function. A caller-supplied processor is only filled here and must be computed and
        /// committed by the caller. A processor created here is committed before the transaction
        /// ends.
        /// </summary>
        public static void ApplyToBusFunction(this PowerDevice pow, BusFunction func, ActivationProcessor proc = null)
        {
            ActivationProcessor processor = proc;
            DB.Db.BeginTrans();
            try
            {
                if (pow.Preset != null && pow.Preset.Semantic != null)
                {
                    ChannelTypePreset funcPreset = func.Channel.Type.Presets.FirstOrDefault(p => p.Semantic == pow.Preset.Semantic);
                    if (funcPreset != null)
                    {
                        // The processor is created lazily, so nothing is computed when there is
                        // nothing to apply.
                        processor = processor ?? new ActivationProcessor(func.Device);
                        BusFunctionDesigner.ApplyPreset(func, funcPreset, processor, false);
                    }
                }

                IReadOnlyCollection<BusParameter> funcParams = func.GetParameters(false);
                foreach (BusParameter powParam in pow.GetParameters(true))
                {
                    // Parameters are paired by DefinitionId; device parameters without a match are
                    // skipped and only logged at debug level.
                    BusParameter funcParam = funcParams.FirstOrDefault(p => p.DefinitionId == powParam.DefinitionId);
                    if (funcParam != null)
                    {
                        processor = processor ?? new ActivationProcessor(func.Device);
                        ProcessingParameter procParam = processor.GetProcessingParameter(funcParam);
                        procParam.Value = powParam.Value;
                        processor.AddUpdatedParameter(procParam, false);
                    } else if (LOG.IsDebugEnabled)
                    {
                        LOG.Debug("Parameter {0} of power device {1} not found in function {2}/{3} with channel type {4}",
                            powParam.DefinitionId, pow.Product.Id, func.Id, func.Channel.Id, func.Channel.Type.Id);
                    }
                }

                // Only a processor this method created is computed and committed here.
                if (proc == null && processor != null)
                {
                    processor.ComputeActivation(true);
                    processor.Commit();
                }

                DB.Db.CommitTrans();
            } catch (Exception)
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Reverse of ApplyToBusFunction: the function's matching preset and parameter values are
        /// copied onto the power device. This method always owns its processor.
        /// </summary>
        public static void ApplyToPowerDevice(this BusFunction func, PowerDevice pow)
        {
            ActivationProcessor proc = null;
            DB.Db.BeginTrans();
            try
            {
                if (func.Preset != null && func.Preset.Semantic != null)
                {
                    ChannelTypePreset powPreset = pow.Channel.Type.Presets.FirstOrDefault(p => p.Semantic == func.Preset.Semantic);
                    if (powPreset != null)
                    {
                        // The preset is reapplied only when it differs from the device's current
                        // preset semantic.
                        if (powPreset.Semantic != pow.Preset?.Semantic)
                        {
                            proc = new ActivationProcessor(pow);
                            BusFunctionDesigner.ApplyPreset(pow, powPreset, proc, false);
                        }
                    }
                }

                IReadOnlyCollection<BusParameter> funcParams = func.GetParameters(false);
                foreach (BusParameter powParam in pow.GetParameters(false))
                {
                    BusParameter funcParam = funcParams.FirstOrDefault(p => p.DefinitionId == powParam.DefinitionId);
                    if (funcParam != null)
                    {
                        proc = proc ?? new ActivationProcessor(pow);
                        ProcessingParameter procParam = proc.GetProcessingParameter(powParam);
                        procParam.Value = funcParam.Value;
                        proc.AddUpdatedParameter(procParam, false);
                    }
                }

                // proc stays null when neither a preset nor any parameter changed, and then no
                // activation pass runs.
                if (proc != null)
                {
                    proc.ComputeActivation(true);
                    proc.Commit();
                }
                DB.Db.CommitTrans();
            } catch (Exception)
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        #endregion

        #region Group

        internal static void AddToGroup(this PowerDevice pow)
        {
            // IsLinkedToPower is set first because GetGroup only queries linked members when this
            // flag is true.
            pow.IsLinkedToPower = true;
            pow.Save();

            // An unconnected device copies the panel connections of the first other group member,
            // adding only connectors that do not already hold this device. The break limits this
            // to that one member.
            if (!pow.IsConnected)
            {
                foreach (PowerDevice prim in pow.GetGroup())
                {
                    if (prim.Id != pow.Id)
                    {
                        foreach (PanelConnector conn in prim.GetPanelConnectors())
                        {
                            if (!conn.HasPowerDevice(pow))
                            {
                                PanelDesigner.CreateConnection(conn, pow);
                            }
                        }
                        break;
                    }
                }
            }
        }

        internal static void RemoveFromGroup(this PowerDevice pow)
        {
            // The device is disconnected from its panel before being unlinked.
            PanelDesigner.DisconnectDevice(pow);
            pow.IsLinkedToPower = false;
            pow.Save();
        }

        /// <summary>
        /// Depth-first walk over devices sharing any LE_ID, keyed by Id; the ContainsKey check
        /// stops cycles. Example: A and B share LE 1, B and C share LE 2. From A the walk adds B.
        /// From B it adds A and C, since A is not seeded. The in-list later names A twice, which an
        /// IN clause tolerates.
        /// </summary>
        private static void AddPowerInGroup(PowerDevice pd, Dictionary<int, PowerDevice> group)
        {
            String sqlRoom = "Select L.FN_ID from LINK_ELEC_MEMBER_POWER_DEVICE L where L.FN_ID <> " + pd.Id + " and LE_ID In ( select LE_ID  FROM LINK_ELEC_MEMBER_POWER_DEVICE L where L.FN_ID = " + pd.Id + ")";
            using (var rds = DB.Db.Forward(sqlRoom, false))
                while (!rds.EOF)
                {
                    if (!group.ContainsKey(rds.Int("FN_ID", 0)))
                    {
                        // Placeholders carry only Id; GetGroup uses just the dictionary keys and
                        // reloads full rows.
                        PowerDevice newPD = new PowerDevice { Id = rds.Int("FN_ID", 0) };
                        group.Add(newPD.Id, newPD);
                        AddPowerInGroup(newPD, group);
                    }
                    rds.MoveNext();
                }
        }

        public static IReadOnlyCollection<PowerDevice> GetGroup(this PowerDevice pow)
        {
            List<PowerDevice> group = new List<PowerDevice>();

            // An unlinked device is its own group and is returned without reloading.
            if (!pow.IsLinkedToPower)
            {
                group.Add(pow);
            }
            else
            {
                Dictionary<int, PowerDevice> dict = new Dictionary<int, PowerDevice>();
                PowerDesigner.AddPowerInGroup(pow, dict);
                var sqlIds = pow.Id.ToString();
                if (dict.Count > 0)
                {
                    sqlIds += "," + string.Join(",", dict.Keys);
                }
                // Full rows are reloaded, sorted by DEV_NAME, with DEV_ID also exposed under the
                // column name FN_ID.
                using (var rds = DB.Db.Forward("select distinct D.*, D.DEV_ID as FN_ID from POWER_DEVICE D where D.DEV_ID in ( " + sqlIds + ") order by DEV_NAME", false))
                {
                    while (!rds.EOF)
                    {
                        PowerDevice newPd = new PowerDevice();
                        newPd.Load(rds);
                        group.Add(newPd);
                        rds.MoveNext();
                    }
                }
            }

            return group;
        }

        public static string GetGroupName(this PowerDevice pow)
        {
            return GetGroupName(GetGroup(pow));
        }

        /// <summary>
        /// Names are joined with " - ", e.g. "P1 - P2"; an empty group gives an empty string.
        /// </summary>
        public static string GetGroupName(IEnumerable<PowerDevice> group)
        {
            return string.Join(" - ", group.Select(pow => pow.Name));
        }

        #endregion

        /// <summary>
        /// Used by ApplyToBusFunction for debug output.
        /// </summary>
        private static Logger LOG = LogManager.GetCurrentClassLogger();
    }
}
