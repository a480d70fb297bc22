/*
 * Designs power devices: it applies a product definition, seeds and resynchronizes their rows in
 * POWER_DEVICE_PARAM and POWER_DEVICE_ATTRIBUTE, changes their states, decides whether one can
 * connect to a bus function, copies parameter values between a device and a function in either
 * direction, and finds groups of electrically linked devices. Methods that touch many rows run
 * inside Db.BeginTrans/CommitTrans, and on any exception they roll back and rethrow. After values
 * change, an ActivationProcessor is built, ComputeActivation runs, and Commit follows, in that
 * order. Compiled transfer scripts are cached on the channel type, so later calls reuse them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using NLog;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;
using PowerDevice = Welsaria.Peldenor.Core.Model.PowerDevice;
using static Welsaria.Peldenor.Core.Model.DB;


namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>Regroups methods to design power devices.</summary>
    public static class PowerDesigner
    {        
        #region Power device definition

        /// <summary>
        /// Preconditions: def.Channels and device.Presets must be non-empty, or First() throws
        /// InvalidOperationException. Only the first channel's type is applied.
        /// </summary>
        internal static void ApplyDefinition(this PowerDevice device, Product def)
        {
            device.Product = def;
            // The product is saved before any child rows keyed by the device Id are inserted.
            device.Save();
            ApplyChannelType(device, def.Channels.First().Type);
            // The preset marked IsDefault wins. Without one, the first preset is used.
            var preset = device.Presets.FirstOrDefault(p => p.IsDefault);
            if (preset == null)
                preset = device.Presets.First();
            BusFunctionDesigner.ApplyPreset(device, preset);
            // Activation is computed after the preset is applied, so it sees the preset's values.
            ActivationProcessor proc = new ActivationProcessor(device);
            proc.ComputeActivation(false);
            proc.Commit();
        }


        /// <summary>
        /// Copies the channel type's direction. It then inserts one parameter row per parameter
        /// definition, holding its default value, and one attribute row per attribute definition,
        /// holding its value. Every row starts inactive. It does not look for existing rows.
        /// </summary>
        private static void ApplyChannelType(PowerDevice dev, ChannelType def)
        {
            dev.Direction = def.Direction;
            dev.Save();

            // The "where 1 = 0" query returns no rows. It only opens a recordset with the table's
            // columns, so that AddNew/Update can insert into it.
            using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from POWER_DEVICE_PARAM where 1 = 0"))
            {
                // Add the default parameters
                if (def.Parameters.Count > 0)
                {
                    foreach (Library.Commons.Parameter param in def.Parameters)
                    {
                        rs.AddNew();
                        rs["FN_ID"] = dev.Id;
                        rs["PRMD_ID"] = param.Id;
                        rs["PRM_VALUE"] = param.DefaultValue;
                        // Rows start inactive. ApplyDefinition sets their real state afterwards
                        // through the ActivationProcessor.
                        rs["PRM_ACTIVE"] = false;
                        rs.Update();
                    }
                }
            }

            using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from POWER_DEVICE_ATTRIBUTE where 1 = 0"))
            {
                // Add the default attributes
                if (def.Attributes.Count > 0)
                {
                    foreach (Library.Commons.Attribute attr in def.Attributes)
                    {
                        rs.AddNew();
                        rs["FN_ID"] = dev.Id;
                        rs["ATTRD_ID"] = attr.Id;
                        rs["ATTR_VALUE"] = attr.Value;
                        rs["ATTR_ACTIVE"] = false;
                        rs.Update();
                    }
                }
            }
        }

        #endregion


        #region Functional state API

        /// <summary>
        /// Sets the cabling state of the function.
        /// </summary>
        /// <param name="state">The new cabling state.</param>
        /// <returns><c>true</c> if the state changed, <c>false</c> otherwise.</returns>
        public static bool SetCablingState(this PowerDevice pow, FunctionState state)
        {
            if (pow == null)
                throw new ArgumentNullException(nameof(pow));

            // ModifyDevice runs only on a real change. Setting the same state again returns false
            // and writes nothing.
            if (state != pow.CablingState)
            {
                pow.CablingState = state;
                pow.ModifyDevice();
                return true;
            }
            else
                return false;
        }


        /// <summary>
        /// Sets the function state (active / inactive)
        /// </summary>
        /// <param name="state">The new state of the function.</param>
        /// <returns><c>true</c> if the state changed, <c>false</c> otherwise.</returns>
        public static bool SetState(this PowerDevice pow, FunctionState state)
        {
            if (pow == null)
                throw new ArgumentNullException(nameof(pow));

            // Same pattern as SetCablingState: no write and a false result when the state is
            // unchanged.
            if (state != pow.State)
            {
                pow.State = state;
                pow.ModifyDevice();
                return true;
            }
            else
                return false;
        }


        /// <summary>
        /// Sets the panel where the function will be mounted.
        /// </summary>
        /// <param name="panel">The new panel.</param>
        public static void SetPanel(this PowerDevice pow, Domain panel)
        {
            if (pow == null)
                throw new ArgumentNullException(nameof(pow));

            // Unlike the state setters, this always calls ModifyDevice, even when the panel is the
            // same.
            pow.Panel = panel;
            DeviceDesigner.ModifyDevice(pow);
        }

        #endregion


        #region Power device library

        /// <summary>
        /// Runs only when the stored ChannelRev is below the channel type's Revision. Example:
        /// ChannelRev 3 and Revision 5 trigger a sync that ends with ChannelRev 5 and returns true.
        /// Equal revisions return false and touch nothing. All adds, deletes, the revision update
        /// and the activation pass share one transaction.
        /// </summary>
        internal static bool SyncWithLibrary(this PowerDevice pow)
        {
            if (pow.ChannelRev < pow.Channel.Type.Revision)
            {
                Db.BeginTrans();
                try
                {
                    // Add missing parameters
                    var paramValues = pow.GetAllParameters();
                    var paramDefs = pow.Channel.Type.Parameters;
                    using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from POWER_DEVICE_PARAM where 1 = 0"))
                    {
                        foreach (var param in paramDefs)
                        {
                            // Both collections are keyed by definition id. Example: definitions
                            // {10, 11} and stored values {10, 12} insert a row for 11 here; the
                            // loop below deletes the row for 12.
                            if (!paramValues.ContainsKey(param.Id))
                            {
                                rs.AddNew();
                                rs["FN_ID"] = pow.Id;
                                rs["PRMD_ID"] = param.Id;
                                rs["PRM_VALUE"] = param.DefaultValue;
                                rs.Update();
                            }
                        }
                    }

                    // Delete non-definition parameters
                    foreach (var defId in paramValues.Keys)
                    {
                        if (!paramDefs.Any(p => p.Id == defId))
                        {
                            var param = paramValues[defId];
                            param.Delete();
                        }
                    }

                    // Add missing attributes
                    var attrValues = pow.GetAllAttributes();
                    var attrDefs = pow.Channel.Type.Attributes;
                    using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from POWER_DEVICE_ATTRIBUTE where 1 = 0"))
                    {
                        foreach (var attr in attrDefs)
                        {
                            if (!attrValues.ContainsKey(attr.Id))
                            {
                                rs.AddNew();
                                rs["FN_ID"] = pow.Id;
                                rs["ATTRD_ID"] = attr.Id;
                                rs["ATTR_VALUE"] = attr.Value;
                                rs.Update();
                            }
                        }
                    }

                    // Delete non-definition attributes
                    foreach (var defId in attrValues.Keys)
                    {
                        if (!attrDefs.Any(a => a.Id == defId))
                        {
                            var attr = attrValues[defId];
                            attr.Delete();
                        }
                    }

                    // Delete datapoint activation states that don't exist any more
                    string list = string.Join(",", pow.Channel.Type.Datapoints.Select(dp => Db.Str(dp.Id)));
                    // With no datapoints the list is empty and the statement would read "not in
                    // ()". The delete is therefore skipped, and every datapoint row of the device
                    // is kept.
                    if (list.Length > 0)
                    {
                        // Ids are formatted by Db.Str before being joined into the IN list.
                        string sql = "delete from POWER_DEVICE_DATAPOINT where FN_ID = " + pow.Id + " and DP_ID not in (" + list + ")";
                        Db.Exec(sql);
                    }

                    // Update power device state
                    pow.ChannelRev = pow.Channel.Type.Revision;
                    // The new revision is saved inside the transaction. If a later step fails, it
                    // rolls back with everything else, and the next call retries the whole sync.
                    pow.Save();

                    ActivationProcessor proc = new ActivationProcessor(pow);
                    proc.ComputeActivation(false);
                    proc.Commit();

                    Db.CommitTrans();
                }
                catch (Exception)
                {
                    // RollbackTrans runs before the exception is rethrown. The true result is
                    // reached only when CommitTrans succeeded.
                    Db.RollbackTrans();
                    throw;
                }
                return true;
            }
            else
                return false;
        }


        /// <summary>
        /// Determines whether a power device can be connected to a function.
        /// </summary>
        /// <param name="pow">The power device.</param>
        /// <param name="func">The function to which we are connecting.</param>
        /// <param name="checkDatapoints"><c>true</c> to check the datapoint compatibility, <c>false</c> to consider only the high-level compatibility.</param>
        /// <returns>The connectability status of the device.</returns>
        public static ConnectabilityStatus IsConnectable(this PowerDevice pow, BusFunction func, bool checkDatapoints = false)
        {
            // The checks run in order: null arguments, then direction, then power device type,
            // then datapoints if asked. The first failing check decides the status. A function
            // whose direction is Functional accepts a device of any direction.
            if (pow == null)
                throw new ArgumentNullException(nameof(pow));
            if (func == null)
                throw new ArgumentNullException(nameof(func));

            // Check direction
            if (func.Direction != FunctionDirection.Functional && pow.Direction != func.Direction)
                return ConnectabilityStatus.IncompatibleDirections;
            
            // The type comes from the "power-device-type" parameter. It is null when the device
            // has no such parameter.
            string powType = pow.GetPowerDeviceType();
            if (!IsConnectable(powType, func.GetConnectablePowerDeviceTypes()))
            {
                // When the device's type is not in the function's list, OptimusDesigner's
                // adaptation check decides the returned status, and datapoints are not examined.
                if (powType != null)
                    return OptimusDesigner.IsConnectableWithAdaptation(powType, func);
                else
                    return ConnectabilityStatus.IncompatiblePowerDeviceType;
            }

            // Check datapoints?
            if (checkDatapoints)
            {
                var funcDp = func.GetDatapoints();
                foreach (var powDp in pow.GetDatapoints())
                {
                    // Only connectable device datapoints need a partner: a function datapoint with
                    // the same MainCC and the same IsOutput. Example: a device output datapoint
                    // whose MainCC appears on the function only as an input gives
                    // IncompatibleDatapoints.
                    if (powDp.IsConnectable)
                    {
                        if (!funcDp.Any(dp => dp.MainCC == powDp.MainCC && dp.IsOutput == powDp.IsOutput))
                            return ConnectabilityStatus.IncompatibleDatapoints;
                    }
                }
            }

            // ok
            return ConnectabilityStatus.Connectable;
        }


        /// <summary>
        /// A device with no type is connectable to any function. A typed device is rejected when
        /// the function has no list. Types are compared as exact, case-sensitive strings.
        /// </summary>
        internal static bool IsConnectable(string powerDeviceType, IEnumerable<string> connectablePowerDevices)
        {
            if (powerDeviceType == null)
                return true;
            if (connectablePowerDevices == null)
                return false;
            return connectablePowerDevices.Any(type => type == powerDeviceType);
        }


        internal static string GetPowerDeviceType(this PowerDevice pow)
        {
            var powType = pow.GetParameter("power-device-type", true);
            return powType?.Value;
        }


        internal static IEnumerable<string> GetConnectablePowerDeviceTypes(this BusFunction func)
        {
            var list = func.GetAttribute("connectable-power-devices", true);
            // The attribute value is split on single spaces, so "A B" yields A and B. Two spaces
            // in a row produce an empty entry. A function without the attribute yields null.
            return list?.Value.Split(new char[] { ' ' });
        }


        internal static IEnumerable<string> GetConnectablePowerDevices(this Library.Catalog.CatalogChannel channel)
        {
            return Library.Catalog.LibraryManager.GetConnectablePowerDevices(channel);
        }


        /// <summary>
        /// Adapts the function to a power device
        /// </summary>
        /// <param name="pow">The power device.</param>
        /// <param name="func">The function to adapt.</param>
        /// <returns>The function adapted to the power device.</returns>
        public static BusFunction AdaptFunctionToPowerDevice(BusFunction func, PowerDevice pow)
        {
            return OptimusDesigner.AdaptFunctionToPowerDevice(func, pow);
        }


        /// <summary>
        /// Applies the power device configuration to a function (preset and parameters).
        /// </summary>
        /// <param name="pow"></param>
        /// <param name="func"></param>
        /// <param name="proc"></param>
        public static void ApplyToBusFunction(this PowerDevice pow, BusFunction func, ActivationProcessor proc = null)            
        {
            // When the caller passes proc, it is used as is, and neither ComputeActivation nor
            // Commit runs here; the caller does both. Otherwise a processor is created lazily,
            // only once something is changed.
            if (pow == null) throw new ArgumentNullException(nameof(pow));
            if (func == null) throw new ArgumentNullException(nameof(func));
            ActivationProcessor processor = proc;

            Db.BeginTrans();
            
            try
            {
                // Apply preset, then parameters
                if (pow.Preset?.Semantic != null)
                {
                    // Presets are matched across channel types by Semantic, not by Id. If the
                    // function's channel type has no preset with that semantic, the preset step is
                    // skipped.
                    var preset = func.Channel.Type.Presets.FirstOrDefault(p => p.Semantic == pow.Preset.Semantic);
                    if (preset != null)
                    {
                        // The function's device is cast to BusDevice; any other device type throws
                        // InvalidCastException.
                        processor = processor ?? new ActivationProcessor((BusDevice)func.Device);
                        BusFunctionDesigner.ApplyPreset(func, preset, processor);
                    }
                }

                // Parameters
                if (func.Channel.Type.PowerDeviceToChannelScript != null)
                {
                    // The first call compiles the script and stores it on the channel type. Later
                    // calls for the same type reuse the compiled script.
                    var script = func.Channel.Type.PowerDeviceToChannelScriptCache;
                    if (script == null)
                    {
                        script = CSharpScript.Create(func.Channel.Type.PowerDeviceToChannelScript, null, typeof(ParameterTransferGlobals));
                        script.Compile();

                        func.Channel.Type.PowerDeviceToChannelScriptCache = script;
                    }

                    // Keys are definition ids. ToDictionary throws if two parameters share one,
                    // and the exception leads to the rollback below.
                    var inputs = pow.GetParameters(true).ToDictionary(a => a.DefinitionId, a => a.Value);
                    var globals = new ParameterTransferGlobals(pow.Channel.Type.Id, inputs, inputs);
                    // Wait blocks until the script ends. A script failure surfaces as an
                    // AggregateException and reaches the rollback.
                    script.RunAsync(globals).Wait();
                    foreach (var output in globals.Outputs)
                    {
                        processor = processor ?? new ActivationProcessor((BusDevice)func.Device);
                        // The parameter is looked up by channel id and output key. Outputs that
                        // match no parameter are skipped without notice.
                        var param = processor.GetProcessingParameter(func.Channel.Id, output.Key);
                        if (param != null)
                        {
                            param.Value = output.Value.ToString();
                            processor.AddUpdatedParameter(param);
                        }
                    }
                }
                else
                {
                    // Without a script, each device parameter is copied to the function parameter
                    // with the same definition id. Device parameters with no counterpart are only
                    // logged at debug level.
                    var paramDict = func.GetParameters().ToDictionary(a => a.DefinitionId, a => a);
                    foreach (var powParam in pow.GetParameters(true))
                    {
                        if (paramDict.TryGetValue(powParam.DefinitionId, out BusParameter funcParam))
                        {
                            processor = processor ?? new ActivationProcessor((BusDevice)func.Device);
                            var param = processor.GetProcessingParameter(funcParam);
                            param.Value = powParam.Value;
                            processor.AddUpdatedParameter(param);
                        }
                        else if (LOG.IsDebugEnabled)
                        {
                            // The IsDebugEnabled guard avoids reading these properties when debug
                            // logging is off.
                            LOG.Debug("Parameter {0} of power device {1} not found in function {2}/{3} with channel type {4}",
                                powParam.DefinitionId, pow.Product.Id, func.Id, func.Channel.Id, func.Channel.Type.Id);
                        }
                    }
                }

                // Update the activation state of parameters & attributes if needed
                if (proc == null)
                {
                    // This checks the original argument proc, not processor, so a caller-supplied
                    // processor is never committed here. processor is still null if nothing
                    // changed, and the null-conditional calls then do nothing.
                    processor?.ComputeActivation(true);
                    processor?.Commit();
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
        /// Applies the function configuration to a power device (only parameters)
        /// </summary>
        /// <param name="pow"></param>
        /// <param name="func"></param>
        public static void ApplyToPowerDevice(this BusFunction func, PowerDevice pow)
        {
            // The reverse direction of ApplyToBusFunction. This method always owns its processor,
            // so it always computes activation and commits when anything changed.
            if (pow == null) throw new ArgumentNullException(nameof(pow));
            if (func == null) throw new ArgumentNullException(nameof(func));
            ActivationProcessor processor = null;
            
            Db.BeginTrans();
            try
            {
                // Apply preset, then parameters
                if (func.Preset?.Semantic != null)
                {
                    var preset = pow.Channel.Type.Presets.FirstOrDefault(p => p.Semantic == func.Preset.Semantic);
                    if (preset != null)
                    {
                        // The preset is applied only if its semantic differs from the device's
                        // current preset. ApplyToBusFunction does not make this check.
                        if (preset.Semantic != pow.Preset?.Semantic)
                        {
                            processor = new ActivationProcessor(pow);
                            BusFunctionDesigner.ApplyPreset(pow, preset, processor);
                        }
                    }
                }

                // Parameters
                if (func.Channel.Type.ChannelToPowerDeviceScript != null)
                {
                    var script = func.Channel.Type.ChannelToPowerDeviceScriptCache;
                    if (script == null)
                    {
                        script = CSharpScript.Create(func.Channel.Type.ChannelToPowerDeviceScript, null, typeof(ParameterTransferGlobals));
                        script.Compile();

                        func.Channel.Type.ChannelToPowerDeviceScriptCache = script;
                    }

                    var powParameters = pow.GetParameters(false);
                    var functionParameters = func.GetParameters(true);
                    var inputs = functionParameters.ToDictionary(a => a.DefinitionId, a => a.Value);
                    // The outputs hold only function parameters whose definition id also exists on
                    // the device, seeded with the function's values. Example: function parameters
                    // {A, B} and device parameters {B, C} give inputs {A, B} and outputs {B}.
                    var outputs = functionParameters.Where(_ => powParameters.Any(p => _.DefinitionId == p.DefinitionId)).ToDictionary(a => a.DefinitionId, a => a.Value);

                    var globals = new ParameterTransferGlobals(pow.Channel.Type.Id, inputs, outputs);
                    try
                    {
                        // Only CompilationErrorException is logged here. Every exception, logged
                        // or not, still reaches the outer rollback.
                        script.RunAsync(globals).Wait();
                    }
                    catch (CompilationErrorException ex)
                    {
                        LOG.Error("Failed to execute the script to transfer function parameters", ex);
                        throw;
                    }
                    foreach (var output in globals.Outputs)
                    {
                        processor = processor ?? new ActivationProcessor(pow);
                        // Outputs are resolved against the device's channel id. Keys with no
                        // matching device parameter are ignored.
                        var param = processor.GetProcessingParameter(pow.Channel.Id, output.Key);
                        if (param != null)
                        {
                            param.Value = output.Value.ToString();
                            processor.AddUpdatedParameter(param);
                        }
                    }
                }
                else
                {
                    // paramDict holds the function's parameters. Each device parameter with the same
                    // definition id takes the function's value.
                    var paramDict = func.GetParameters().ToDictionary(a => a.DefinitionId, a => a);
                    // Device parameters whose definition id is not among the function's parameters
                    // keep their current values.
                    foreach (var powParam in pow.GetParameters())
                    {
                        if (paramDict.TryGetValue(powParam.DefinitionId, out var funcParam))
                        {
                            processor = processor ?? new ActivationProcessor(pow);
                            var param = processor.GetProcessingParameter(powParam);
                            param.Value = funcParam.Value;
                            processor.AddUpdatedParameter(param);
                        }
                    }
                }

                // Update the activation state of parameters & attributes if needed
                processor?.ComputeActivation(true);
                // ComputeActivation runs before Commit. Both are skipped when no processor was
                // created, that is, when nothing changed.
                processor?.Commit();

                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }

        #endregion

        #region Power device's grouping

        /// <summary>
        /// The device is flagged as linked and saved first, because GetGroup queries the link table
        /// only for a device whose IsLinkedToPower is true. If the device is not yet connected, it
        /// receives a connection on every panel connector of one other group member that does not
        /// already carry it.
        /// </summary>
        internal static void AddToGroup(this  PowerDevice pow)
        {
            pow.IsLinkedToPower = true;
            pow.Save();
            
            if (!pow.IsConnected)
            {
                var group = pow.GetGroup();
                foreach (var p in group)
                {
                    if (p.Id != pow.Id)
                    {
                        var list = p.GetPanelConnectors();
                        foreach (var con in list)
                        {
                            if (!con.HasPowerDevice(pow))
                            {
                                PanelDesigner.CreateConnection(con, pow);
                            }
                        }
                        // The loop stops after the first member other than this device, even if
                        // that member had no connectors. Linked groups are ordered by DEV_NAME, so
                        // that member is the first by name.
                        break;
                    }
                }
            }
        }

        internal static void RemoveFromGroup(this  PowerDevice pow)
        {
           
            // The device is disconnected from its panels before the link flag is cleared and
            // saved.
            PanelDesigner.DisconnectDevice(pow);
            pow.IsLinkedToPower = false;
            pow.Save();
        }

        /// <summary>
        /// Depth-first walk over LINK_ELEC_MEMBER_POWER_DEVICE. It adds every device that shares a
        /// link (LE_ID) with pd, then walks from each newly added one. The dictionary records
        /// visited ids and stops cycles. Example: A and B share a link. A finds B and adds it; B
        /// finds A and adds it; A finds B already present and stops. The starting device can
        /// therefore appear in the dictionary itself.
        /// </summary>
        private static void  AddPowerInGroup(PowerDevice pd, Dictionary<int,PowerDevice> group)
        {
            string sql = "Select L.FN_ID from LINK_ELEC_MEMBER_POWER_DEVICE L where L.FN_ID <> "+pd.Id.ToString()+ " and LE_ID In ( select LE_ID  FROM LINK_ELEC_MEMBER_POWER_DEVICE L where L.FN_ID = " + pd.Id.ToString() + ")";
            
                
            using (var rs = Db.Forward(sql))
            {
                while (!rs.EOF)
                {
                    if (!group.ContainsKey(rs.Int("FN_ID")))
                    {
                        // These entries carry only an Id. GetGroup later loads full records from
                        // POWER_DEVICE.
                        PowerDevice p =new PowerDevice();
                        p.Id = rs.Int("FN_ID");
                        group.Add(p.Id,p);
                        AddPowerInGroup(p, group);
                    }
                    
                    rs.MoveNext();
                }
            }
        }
        /// <summary>
        /// Cette fonction retourne le groupe de FN_POWER lies electriquement a la fonction pow.
        /// </summary>
        /// <param name="pow">La liste retourne contiendre un exemplaire de celle-ci pow.</param>
        /// <returns></returns>
        public static IReadOnlyCollection<PowerDevice> GetGroup(this PowerDevice pow)
        {
            // An unlinked device yields a one-item list holding the same instance. A linked device
            // yields newly loaded objects, including a fresh copy of itself, ordered by DEV_NAME.
            if (pow == null)
                throw new ArgumentNullException(nameof(pow));

            var list = new List<PowerDevice> ();

            if (!pow.IsLinkedToPower)
                list.Add( pow);
            else
            {
                var lst = new Dictionary<int, PowerDevice>();
                AddPowerInGroup(pow, lst);
                // The device's own id is always in the IN list. A repeat from the walk, as in the
                // A-B example, does not change which rows the IN list matches.
                string ls = pow.Id.ToString();
                if (lst.Count > 0)
                    ls = ls + "," + string.Join(",", lst.Keys);

                // DEV_ID is also selected as FN_ID, so both column names are present for
                // PowerDevice.Load.
                using (var rs = Db.Forward("select distinct D.*, D.DEV_ID as FN_ID from POWER_DEVICE D " + 
                    "where D.DEV_ID in ( "+ls+") order by DEV_NAME"))

                {
                    while (!rs.EOF)
                    {
                        PowerDevice p = new PowerDevice();
                        p.Load(rs);
                        list.Add(p);
                        rs.MoveNext();
                    }
                }
            }

            return list;
        }


        /// <summary>
        /// Gets a string that represents a fancy name for the group:
        /// Example : A1 - D2
        /// </summary>
        /// <returns></returns>
        public static string GetGroupName(this PowerDevice pow)
        {
            // Builds the group first, so for a linked device the name covers every linked device
            // in DEV_NAME order.
            return GetGroupName(pow.GetGroup());
        }

        /// <summary>
        /// Gets a string that represents a fancy name for the group:
        /// Example : A1 - D2
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public static string GetGroupName(IEnumerable<PowerDevice> group)
        {
            // Example: devices named A1 and D2 give "A1 - D2". An empty group gives an empty
            // string.
            return string.Join(" - ", group.Select(pow => pow.Name));
        }

        #endregion
        #region Items stuff

        /// <summary>
        /// Static field initializers run before any static method of the class executes, so the
        /// logger is ready for the methods above even though it is declared last.
        /// </summary>
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();
        #endregion
    }
}
