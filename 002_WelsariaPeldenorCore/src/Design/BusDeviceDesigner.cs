/*
 * Extension methods that manage a bus device's stored state: they build its functions, parameters,
 * attributes and widget groups from a library product, apply presets, move bus and communication
 * states, score and carry out product replacement, and bring stored rows up to a newer library
 * revision. Each method that writes opens a Db transaction, makes its writes, commits, and on any
 * exception rolls back and rethrows. ActivationProcessor is the helper shared by ApplyDefinition,
 * ApplyPreset, ReplaceProduct and SyncWithLibrary: it takes updated parameter values, computes
 * activation, and is committed before the transaction ends. The remaining helpers turn product
 * tags and attribute strings into flags, lists and numbers.
 */
using System.Collections.Generic;
using System.Linq;
using NLog;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Products.AuxiliaryPowerSupply;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// A helper class for designing <see cref="BusDevice"/>.
    /// </summary>
    public static class BusDeviceDesigner
    {
        /// <summary>
        /// Written to only by SyncWithLibrary, which logs each revision upgrade with the device id
        /// and the old and new revisions.
        /// </summary>
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This method must be invoked after any change performed on <see cref="BusDevice"/>.
        /// </summary>
        /// <param name="dev"></param>
        public static void ModifyDevice(this BusDevice dev)
        {
            // Only persists the device record; it does not recompute activation or touch
            // functions, parameters or attributes.
            dev.Save();
        }

        /// <summary>
        /// Uses the definition of a product to set up a new device.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="prod"></param>
        internal static void ApplyDefinition(this BusDevice device, CatalogProduct prod)
        {
            // Both the resolved library product and the catalog entry are kept: the steps below
            // read Product (channels, parameters, presets), while helpers such as IsUsingKnxLine,
            // IsDummy and GetConsumption read CatalogProduct.
            device.Product = LibraryManager.GetProduct(prod.ProductId);
            // Every insert below runs in one transaction, so a failure at any step removes the
            // device record and all child rows created so far.
            device.CatalogProduct = prod;
            // create channels
            Db.BeginTrans();
            try
            {
                // Saved before any child row is written, because every row below takes device.Id
                // as its DEV_ID.
                device.Save();
                // FN_ID is named as the generated key, so after each Update the new function row's
                // id can be read back with rs.Int("FN_ID").
                using (DynaRecordset rs = Db.Insert("select * from BUS_FUNCTION", "FN_ID"))
                {
                    // One function row per product channel, starting with direction 0, no
                    // invariance, state Untested, no connector, and the channel's default
                    // visibility.
                    foreach (Channel chanDef in device.Product.Channels)
                    {
                        rs.AddNew();
                        rs["DEV_ID"] = device.Id;
                        rs["FN_DEVID"] = chanDef.Id;
                        rs["FND_REV"] = chanDef.Type.Revision;
                        rs["FN_NAME"] = LocalizationManager.Label(chanDef);
                        rs["FN_DIRECTION"] = 0;
                        rs["FN_INVARIANCE"] = FunctionInvariance.None;
                        rs["FN_ORDER"] = chanDef.Order;
                        rs["FN_STATE"] = FunctionState.Untested;
                        rs["FN_CONNECTOR"] = null; 
                        rs["FN_VISIBLE"] = chanDef.IsVisibleByDefault;
                        rs.Update();
                        // The id read here belongs to the row just inserted; BusFunctionDesigner
                        // then fills that function's own content from the channel type before the
                        // next channel is added.
                        BusFunctionDesigner.ApplyDefinition(rs.Int("FN_ID"), chanDef.Type);
                    }
                }
                // add parameters
                if (device.Product.Parameters.Count > 0)
                {
                    // The "where 1 = 0" filter returns no rows, so the recordset only serves to
                    // append new parameter rows.
                    using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_PARAM where 1 = 0"))
                    {
                        foreach (Parameter pDef in device.Product.Parameters)
                        {
                            rs.AddNew();
                            rs["DEV_ID"] = device.Id;
                            rs["PRMD_ID"] = pDef.Id;
                            rs["PRM_VALUE"] = pDef.DefaultValue;
                            // Parameters start inactive; the activation pass at the end of the
                            // transaction decides which ones become active.
                            rs["PRM_ACTIVE"] = false;
                            rs.Update();
                        }
                    }
                }
                // add attributes
                if (device.Product.Attributes.Count > 0)
                {
                    using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_ATTRIBUTE where 1 = 0"))
                    {
                        foreach (Library.Commons.Attribute aDef in device.Product.Attributes)
                        {
                            rs.AddNew();
                            rs["DEV_ID"] = device.Id;
                            rs["ATTRD_ID"] = aDef.Id;
                            rs["ATTR_VALUE"] = aDef.Value;
                            // Attributes also start inactive and are settled by the same final
                            // activation pass.
                            rs["ATTR_ACTIVE"] = false;
                            rs.Update();
                        }
                    }
                }
                // process preset
                var defPreset = device.Product.Presets.FirstOrDefault(p => p.IsDefault);
                // Only the first preset flagged IsDefault is applied. With a null processor and
                // computeActivation false, ApplyPreset writes the values straight to the stored
                // parameters and computes no activation, which is left to the single pass below.
                if (defPreset != null)
                {
                    device.ApplyPreset(defPreset, null, false);
                }
                // process groups
                foreach (WidgetGroup grDef in device.Product.WidgetGroups)
                {
                    // One widget group is created for each group definition of the product.
                    WidgetGroupDesigner.CreateWidgetGroup(device, grDef);
                }
                // special product modifiers
                var devicePowers = LibraryManager.GetConnectablePowerDevices(device.Product);
                foreach (BusFunction func in device.GetAllFunctions())
                {
                    // Every function of the new device is activated before its default preset is
                    // applied.
                    BusFunctionDesigner.SetActive(func, true);

                    // When the product and the function's channel share at least one connectable
                    // power device, the function's attribute receives the product's whole list.
                    // Example: product list {A, B}, channel list {B, C}; the intersection {B} is
                    // not empty, so the attribute becomes "A B" and keeps its current active flag.
                    if (devicePowers != null &&
                        LibraryManager.GetConnectablePowerDevices(func.Channel)?.Intersect(devicePowers).Any() == true)
                    {
                        // A channel without this attribute is skipped, since the lookup returns
                        // null.
                        BusAttribute atr = func.GetAttribute("connectable-power-devices", false);
                        if (atr != null)
                        {
                            BusFunctionDesigner.ModifyAttribute(atr, string.Join(" ", devicePowers), atr.IsActive);
                        }
                    }

                    // Only the first default preset of the channel type is applied, again without
                    // computing activation here.
                    foreach (ChannelTypePreset chanPreset in func.Channel.Type.Presets)
                    {
                        if (chanPreset.IsDefault)
                        {
                            BusFunctionDesigner.ApplyPreset(func, chanPreset, null, false);
                            break;
                        }
                    }
                }
                // process activation disabling
                ActivationProcessor processor = new ActivationProcessor(device);
                // Activation is computed once over the fully built device, with all rows, presets
                // and groups present, and committed before the transaction commits.
                processor.ComputeActivation(false);
                processor.Commit();
                Db.CommitTrans();
            }
            catch (System.Exception)
            {
                // Any failure undoes the device save and every row inserted above; the exception
                // still reaches the caller.
                Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Returns <c>true</c> if the applied preset changed the activation.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="preset"></param>
        /// <param name="processor"></param>
        /// <param name="computeActivation"></param>
        public static bool ApplyPreset(this BusDevice device, ProductPreset preset, ActivationProcessor processor = null, bool computeActivation = true)
        {
            // Becomes true only when activation is computed inside this call; a caller that passes
            // a processor with computeActivation false always gets false.
            bool hasCompositionChanged = false;
            Db.BeginTrans();
            try
            {
                // apply parameters
                if (preset != null)
                {
                    // Three paths: with computeActivation true, a supplied or newly created
                    // processor takes the values, computes activation, reports a composition
                    // change and commits; with a processor but computeActivation false, values are
                    // only queued in that processor for the caller to compute and commit; with
                    // neither, values go straight to the stored parameters.
                    if (computeActivation || processor != null)
                    {
                        // Reusing the caller's processor lets several presets accumulate their
                        // changes before one activation pass.
                        ActivationProcessor procActProcessor = processor ?? new ActivationProcessor(device);
                        IReadOnlyDictionary<string, ProcessingParameter> paramDic = procActProcessor.ProcessingParameters;
                        foreach (ProductPresetParameter param in preset.Parameters)
                        {
                            // Each preset key must be present in the processor's parameter map for
                            // the value to be queued.
                            ProcessingParameter procParam = paramDic[param.Key];
                            procParam.Value = param.Value;
                            // The product parameter key is built from the parameter definition and
                            // its channel, so channel-level and device-level parameters with the
                            // same definition stay separate entries.
                            procActProcessor.AddUpdatedParameter(device.Product.ProductParameters[ProductParameter.BuildKey(param.Parameter, param.Channel)]);
                        }
                        if (computeActivation)
                        {
                            procActProcessor.ComputeActivation(true);
                            hasCompositionChanged = procActProcessor.HasDeviceCompositionChanged();
                            procActProcessor.Commit();
                        }
                    }
                    else
                    {
                        foreach (ProductPresetParameter param in preset.Parameters)
                        {
                            BusParameter bPar;
                            // A preset value bound to a channel goes to the matching function's
                            // parameter, otherwise to the device's own parameter; the parameter's
                            // current active flag is kept unchanged.
                            if (param.Channel != null)
                            {
                                BusFunction bFunc = device.GetFunction(param.Channel.Id);
                                bPar = bFunc.GetParameter(param.Parameter.Id, false);
                            }
                            else
                            {
                                bPar = device.GetParameter(param.Parameter.Id, false);
                            }
                            BusFunctionDesigner.ModifyParameter(bPar, param.Value, bPar.IsActive);
                        }
                    }
                    // The preset id is recorded even when the values were only queued in the
                    // caller's processor and not yet committed.
                    device.PresetId = preset.Id;
                }
                else
                {
                    // A null preset only clears the selection; no parameter value is changed.
                    device.PresetId = null;
                }
                // Saving the device inside the same transaction keeps PresetId consistent with the
                // parameter writes above.
                device.Save();
                Db.CommitTrans();
            }
            catch (System.Exception)
            {
                Db.RollbackTrans();
                throw;
            }
            return hasCompositionChanged;
        }

        /// <summary>
        /// Sets the bus state.
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="state"></param>
        /// <param name="strict">If set to false, then disconfiguring the device when it is configured actually sets the state to localized.</param>
        public static void SetBusState(this BusDevice dev, BusDeviceBusState state, bool strict = false)
        {
            // In the non-strict mode, a request for Unconfigured on a device in any other state
            // lands on Localized. Example: Configured with Unconfigured requested and strict false
            // gives Localized; a device already Unconfigured keeps Unconfigured, so the call
            // changes nothing.
            BusDeviceBusState newState = state;
            if (!strict && state == BusDeviceBusState.Unconfigured && dev.BusState != BusDeviceBusState.Unconfigured)
            {
                newState = BusDeviceBusState.Localized;
            }
            // When the resulting state equals the current one, nothing is written and no
            // transaction is opened.
            if (dev.BusState != newState)
            {
                Db.BeginTrans();
                try
                {
                    dev.BusState = newState;
                    if (dev.BusState == BusDeviceBusState.Unconfigured)
                    {
                        // Reaching Unconfigured triggers bus-specific cleanup: SMode clears the
                        // physical device's Sn, CBus clears its serial number, Modbus and Virtual
                        // reset the installation's standard supervision state, and SpaceLYnk and
                        // Unconfigurable do nothing. Bus types not listed also fall through
                        // without cleanup.
                        switch (dev.BusType)
                        {
                            case BusType.SMode:
                                // The physical device is cast to the type matching the bus type,
                                // so the two must agree.
                                SModeDevice sDev = (SModeDevice)dev.PhysicalDevice;
                                sDev.Sn = null;
                                sDev.Save();
                                break;

                            case BusType.CBus:
                                CBusDevice cDev = (CBusDevice)dev.PhysicalDevice;
                                cDev.SerialNumber = null;
                                cDev.Save();
                                break;

                            case BusType.SpaceLYnk:
                            case BusType.Unconfigurable:
                                break;
                            
                            case BusType.Modbus:
                            case BusType.Virtual:
                                // The installation's standard supervision state is set to
                                // Unconfigured, not only this device's.
                                InstallationDesigner.SetSupervisionState(dev.Installation, SupervisionType.Standard, BusDeviceBusState.Unconfigured, false);
                                break;
                        }
                    }
                    else
                    {
                        //When a device is set in a "not configured" state
                        //the state of its function is set back to "untested".
                        if (dev.BusState != BusDeviceBusState.Configured && dev.IsStandardSupervision())
                        {
                            // Only the first function returned by GetFunctions is reset to
                            // Untested, and First requires the device to have at least one
                            // function.
                            BusFunction function = (BusFunction)dev.GetFunctions().First();
                            BusFunctionDesigner.SetState(function, FunctionState.Untested);
                        }
                    }
                    // Both the state change and any cleanup above are saved in the same
                    // transaction.
                    dev.Save();
                    Db.CommitTrans();
                }
                catch (System.Exception)
                {
                    Db.RollbackTrans();
                    throw;
                }
            }
        }

        /// <summary>
        /// Changes the communication state in its own transaction and does nothing when the state
        /// is unchanged. When updateGas is true, the new state is Configured and the bus type holds
        /// group addresses, the device's removable group addresses are deleted and the remaining
        /// ones are marked configured.
        /// </summary>
        internal static void SetCommState(this BusDevice dev, BusDeviceCommState state, bool updateGas)
        {
            if (dev.CommState != state)
            {
                Db.BeginTrans();
                try
                {
                    dev.CommState = state;
                    if (updateGas && dev.CommState == BusDeviceCommState.Configured && dev.CanHaveGroupAddresses())
                    {
                        // The delete runs first, so the update that follows only marks the group
                        // addresses that are kept.
                        Db.Exec("delete from GROUP_ADDRESS where DEV_ID = " + dev.Id + " and GA_REMOVABLE <> 0");
                        Db.Exec("update GROUP_ADDRESS set GA_CONFIGURED = 1 where DEV_ID = " + dev.Id);
                    }
                    dev.Save();
                    Db.CommitTrans();
                }
                catch (System.Exception)
                {
                    Db.RollbackTrans();
                    throw;
                }
            }
        }

        /// <summary>
        /// Indicates whether the device is properly configured in the installation.
        /// </summary>
        public static bool IsConfigured(this BusDevice dev)
        {
            // Do not perform a recursion here as it may be a virtual device
            switch (dev.BusType)
            {
                // SMode and Zigbee devices count as configured only when both their bus state and
                // their communication state are Configured.
                case BusType.SMode:
                case BusType.Zigbee:
                    return dev.BusState == BusDeviceBusState.Configured && dev.CommState == BusDeviceCommState.Configured;

                case BusType.SpaceLYnk:
                    // A SpaceLYnk device is judged across the whole installation, not only by its
                    // own state.
                    List<BusDevice> allDevs = dev.Installation.GetDevices(DeviceType.Bus).Cast<BusDevice>().ToList();
                    if (dev.BusState == BusDeviceBusState.Configured)
                    {
                        // Every Virtual device must have bus state Configured and every Modbus
                        // device communication state Configured. All over an empty set is true, so
                        // an installation without Virtual or Modbus devices needs only the
                        // SpaceLYnk device's own state.
                        if (allDevs.Where(a => a.BusType == BusType.Virtual).All(a => a.BusState == BusDeviceBusState.Configured) &&
                            allDevs.Where(a => a.BusType == BusType.Modbus).All(a => a.CommState == BusDeviceCommState.Configured))
                        {
                            return true;
                        }
                    }
                    // Falling out of the switch means a SpaceLYnk device that failed one of the
                    // checks, which ends in false.
                    break;

                default:
                    // Every other bus type depends only on its bus state.
                    return dev.BusState == BusDeviceBusState.Configured;
            }
            return false;
        }

        /// <summary>
        /// Indicates whether this kind of device can contain a group address table.
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        internal static bool CanHaveGroupAddresses(this BusDevice dev)
        {
            // Only SMode, Zigbee, CBus and Virtual devices hold a group address table;
            // SetCommState uses this to decide whether group addresses are updated.
            return dev.BusType == BusType.SMode || dev.BusType == BusType.Zigbee || dev.BusType == BusType.CBus || dev.BusType == BusType.Virtual;
        }

        /// <summary>
        /// Scores each non-deprecated catalog product other than the device's own with CanReplace
        /// and returns those scoring above zero, ordered from highest score to lowest.
        /// </summary>
        public static IReadOnlyCollection<CatalogProduct> GetCompatibleProducts(this BusDevice dev)
        {
            List<CatalogProduct> prods = new List<CatalogProduct>();
            Dictionary<string, CatalogProduct> maxDic = new Dictionary<string, CatalogProduct>();
            Dictionary<string, int> scoreDic = new Dictionary<string, int>();
            // find maximal compatibility count
            int max = 0;
            foreach (CatalogProduct prod in LibraryManager.CatalogWithoutDeprecated)
            {
                // The device's current catalog product is excluded, so it is never offered as its
                // own replacement.
                if (!dev.CatalogProduct.Equals(prod))
                {
                    int pts = dev.CanReplace(prod);
                    if (pts > 0)
                    {
                        if (pts > max)
                        {
                            max = pts;
                        }
                        // Products are keyed by ProductId and Id; the first entry for a key keeps
                        // its score and later duplicates are ignored.
                        string key = prod.ProductId + "|" + prod.Id;
                        if (!maxDic.ContainsKey(key))
                        {
                            maxDic.Add(key, prod);
                            scoreDic.Add(key, pts);
                        }
                    }
                }
            }
            // filter products
            if(max > 0)
            {
                // The scan runs from the top score down to 1, each pass adding the products with
                // exactly that score. Example: scores X=2, Y=3, Z=2 give max 3 and the result Y,
                // then X and Z in dictionary enumeration order.
                for (int i = max; i >= 1; i--)
                {
                    foreach (var item in scoreDic)
                    {
                        if(item.Value == i)
                        {
                            prods.Add(maxDic[item.Key]);
                        }
                    }
                }
            }
            // An empty list is returned when no product scores above zero.
            return prods;
        }

        /// <summary>
        /// This method gives the compatibility score between this device and a definition.
        /// </summary>
        /// <param name="replacedDev">The device to be replaced.</param>
        /// <param name="newDef">The potential replacing device.</param>
        /// <param name="functions">A dictionary of functions which must be set in activation domains.</param>
        /// <returns>An integer value representing the compatibility score.</returns>
        internal static int CanReplace(this BusDevice replacedDev, CatalogProduct newDef, Dictionary<string, BusFunction> functions = null)
        {
            // Products on a different bus type always score 0.
            int score = 0;
            if (replacedDev.BusType == newDef.BusType)
            {
                if (replacedDev.BusType == BusType.AuxiliaryPowerSupply)
                {
                    AuxiliaryPowerSupplyProduct ext1 = (AuxiliaryPowerSupplyProduct)replacedDev.Product.Extension;
                    AuxiliaryPowerSupplyProduct ext2 = (AuxiliaryPowerSupplyProduct)newDef.Extension;
                    // Auxiliary power supplies score 1 when both extensions have the same Type and
                    // 0 otherwise; channels are not compared.
                    score = ext1.Type == ext2.Type ? 1 : 0;
                }
                else
                {
                    // For other bus types, each pair of a replaced function and a new catalog
                    // channel with the same non-blank Identity adds 1 when a preset of the
                    // function's channel type has a non-blank Semantic listed in the channel's
                    // Semantics. Example: two functions whose identities each match one channel
                    // with a shared semantic give a score of 2.
                    foreach (BusFunction busFunc in replacedDev.GetAllFunctions())
                    {
                        if (!string.IsNullOrWhiteSpace(busFunc.Channel.Identity))
                        {
                            foreach (CatalogChannel newFunc in newDef.Channels)
                            {
                                if (busFunc.Channel.Identity == newFunc.Identity)
                                {
                                    ChannelTypePreset currPreset = null;
                                    foreach (ChannelTypePreset chanP in busFunc.Channel.Type.Presets)
                                    {
                                        if (!string.IsNullOrWhiteSpace(chanP.Semantic))
                                        {
                                            foreach (string semantic in newFunc.Semantics)
                                            {
                                                if (chanP.Semantic == semantic)
                                                {
                                                    score++;
                                                    currPreset = chanP;
                                                    break;
                                                }
                                            }
                                            // Only the first matching preset counts for each pair,
                                            // so one pair adds at most 1.
                                            if (currPreset != null)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    // Only when a function dictionary is supplied and the function
                                    // has a selected preset is the function recorded for the
                                    // activation domains.
                                    if (currPreset != null && functions != null && busFunc.PresetId != null)
                                    {
                                        // The selected preset must exist among the channel type's
                                        // presets, and its Semantic must be non-blank for the
                                        // function to be recorded.
                                        ChannelTypePreset preset = busFunc.Channel.Type.Presets.First(p => p.Id == busFunc.PresetId);
                                        if (!string.IsNullOrWhiteSpace(preset.Semantic))
                                        {
                                            foreach (string semantic2 in newFunc.Semantics)
                                            {
                                                if (currPreset.Semantic == semantic2)
                                                {
                                                    // A function already recorded under its InstKey is
                                                    // skipped, which keeps Add from failing on a
                                                    // duplicate key when several channels share the same
                                                    // identity.
                                                    if (functions.ContainsKey(busFunc.InstKey)) break;
                                                    functions.Add(busFunc.InstKey, busFunc);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return score;
        }

        /// <summary>
        /// This method replaces the device with its compatible successor and returns the successor.
        /// </summary>
        /// <param name="device">The device to replace.</param>
        /// <param name="product">The new device product.</param>
        public static BusDevice ReplaceProduct(this BusDevice device, CatalogProduct product)
        {
            // Creating the new device, copying map positions, reassigning power supplies, moving
            // functions and deleting the old device all run in one transaction.
            Db.BeginTrans();
            BusDevice newDev;
            try
            {
                // create new device
                if(device.IsUsingKnxLine()) {
                    Line line;
                    int seg;
                    int? ia = null;
                    if (device.BusType == BusType.SMode)
                    {
                        SModeDevice sModeDev = (SModeDevice)device.PhysicalDevice;
                        line = sModeDev.Line;
                        seg = sModeDev.Segment;
                        ia = sModeDev.Ia;
                    }
                    else
                    {
                        Tp1PowerSupplyDevice supplyDev = (Tp1PowerSupplyDevice)device.PhysicalDevice;
                        line = supplyDev.Line;
                        seg = supplyDev.Segment;
                    }
                    // The new device is created in the old device's domain with the same name.
                    newDev = DomainDesigner.CreateKnxDevice(device.Domain, product, device.Name, line, seg, ia);
                }
                else if(device.BusType == BusType.Modbus)
                {
                    ModbusDevice modBusDev = (ModbusDevice)device.PhysicalDevice;
                    // Modbus replacements keep the old device's address.
                    newDev = DomainDesigner.CreateModbusDevice(device.Domain, product, device.Name, modBusDev.Address);
                }
                else if(device.BusType == BusType.Zigbee)
                {
                    ZigbeeDevice zigbeeDev = (ZigbeeDevice)device.PhysicalDevice;
                    // Zigbee replacements keep the old device's address.
                    newDev = DomainDesigner.CreateZigbeeDevice(device.Domain, product, device.Name, zigbeeDev.Address);
                }
                else if (device.BusType == BusType.CBus)
                {
                    CBusDevice cbusDev = (CBusDevice)device.PhysicalDevice;
                    // CBus replacements keep both the network and the address.
                    newDev = DomainDesigner.CreateCBusDevice(device.Domain, product, device.Name, cbusDev.Network,  cbusDev.Address);
                }
                else
                {
                    // Any other bus type is created without addressing data.
                    newDev = DomainDesigner.CreateBusDevice(device.Domain, product, device.Name);
                }
                // copy maps
                foreach (Domain domain in DeviceDesigner.GetMappedDomains(device))
                {
                    // Map positions are copied for each domain the old device is mapped in.
                    DeviceDesigner.SetMap(newDev, domain, device.GetMap(domain).X, device.GetMap(domain).Y);
                }
                // reassign auxiliary power supply device
                if (newDev.BusType == device.BusType)
                {
                    // Reassignment applies only when the bus type stays the same: TP1 power
                    // supplies need a Power above zero on both the old and the new extension, and
                    // auxiliary power supplies are always reassigned. Example: an old Power of 0
                    // means no reassignment.
                    bool reassign = false;
                    switch (newDev.BusType)
                    {
                        case BusType.Tp1PowerSupply:
                            {
                                AuxiliaryPowerSupplyProduct oldExt = (AuxiliaryPowerSupplyProduct)device.Product.Extension;
                                AuxiliaryPowerSupplyProduct newExt = (AuxiliaryPowerSupplyProduct)product.Extension;
                                reassign = !(oldExt.Power <= 0 || newExt.Power <= 0);
                                break;
                            }

                        case BusType.AuxiliaryPowerSupply:
                            reassign = true;
                            break;
                    }
                    if (reassign)
                    {
                        // Every bus device that uses the old device as its auxiliary power supply
                        // is pointed at the new one before the old device is deleted.
                        foreach (BusDevice checkDev in device.Installation.GetDevices(DeviceType.Bus))
                        {
                            if (checkDev.AuxiliaryPowerSupply != null && checkDev.AuxiliaryPowerSupply.Equals(device))
                            {
                                checkDev.AuxiliaryPowerSupply = newDev;
                                checkDev.Save();
                            }
                        }
                    }
                }
                // transfer all functions from old device to new one
                foreach (BusFunction replacedFunc in device.GetAllFunctions())
                {
                    // Only functions with a channel identity and a selected preset are
                    // transferred; the rest are removed along with the old device.
                    if (replacedFunc.Channel.Identity != null && replacedFunc.PresetId != null)
                    {
                        ChannelTypePreset replacedPreset = replacedFunc.Channel.Type.Presets.First(p => p.Id == replacedFunc.PresetId);
                        if (replacedPreset.Semantic != null)
                        {
                            bool transferred = false;
                            // The first new function with the same identity that offers a preset
                            // of the same semantic receives the transfer; the transferred flag
                            // then ends the search, so each replaced function moves to at most one
                            // new function.
                            foreach (BusFunction newFunc in newDev.GetAllFunctions().Where(f => f.Channel.Identity != null && f.Channel.Identity == replacedFunc.Channel.Identity))
                            {
                                foreach(ChannelTypePreset newPreset in newFunc.Channel.Type.Presets.Where(p => p.Semantic == replacedPreset.Semantic))
                                {
                                    // Panel domains keep the new function's own name; elsewhere
                                    // the old name is carried over.
                                    if (device.Domain.DomainType != DomainType.Panel)
                                    {
                                        newFunc.Name = replacedFunc.Name;
                                    }
                                    newFunc.Invariance = replacedFunc.Invariance;
                                    // A fresh processor over the new device is built for each
                                    // transferred function.
                                    ActivationProcessor processor = new ActivationProcessor(newDev);
                                    // cache parameters
                                    if (newFunc.Channel.Type.Id == replacedFunc.Channel.Type.Id)
                                    {
                                        foreach (BusParameter param in replacedFunc.GetAllParameters().Values)
                                        {
                                            var processingParam = processor.GetProcessingParameter(newFunc.Channel.Id, param.DefinitionId);
                                            processingParam.Value = param.Value;
                                            processor.AddUpdatedParameter(processingParam, false);
                                        }
                                    }
                                    // apply preset
                                    BusFunctionDesigner.ApplyPreset(newFunc, newPreset, processor);
                                    // create links with the new function instead of the replaced function
                                    BusLinkMember bLinkMem = new BusLinkMember
                                    {
                                        Function = newFunc
                                    };
                                    // One link member object is reused for every link, with its
                                    // direction reset each time, so the new function joins each
                                    // link of the old function in the old function's direction.
                                    foreach (Link link in replacedFunc.GetLinks())
                                    {
                                        AbstractLinkMember linkMem = link.GetMember(replacedFunc);
                                        if (linkMem != null)
                                        {
                                            bLinkMem.Direction = linkMem.Direction;
                                            LinkDesigner.AddConnectionMember(link, bLinkMem, false);
                                        }
                                    }
                                    // replace panel connections (if applicable)
                                    if (device.Domain.DomainType == DomainType.Panel)
                                    {
                                        // Each panel connector of the old function is first
                                        // disconnected from it and then connected to the new
                                        // function.
                                        foreach (PanelConnector connector in replacedFunc.GetPanelConnectors())
                                        {
                                            PanelDesigner.DeleteConnection(connector, replacedFunc, false);
                                            PanelDesigner.CreateConnection(connector, newFunc);
                                        }
                                    }
                                    transferred = true;
                                    break;
                                }
                                if (transferred)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                // delete the device
                DomainDesigner.DeleteDevice(device.Domain, device, true);
                // finalize
                Db.CommitTrans();
            }
            catch (System.Exception)
            {
                // A failure at any step rolls back the new device, the copied data and the
                // deletion together, then rethrows.
                Db.RollbackTrans();
                throw;
            }
            // The new device is returned only after the transaction has committed.
            return newDev;
        }

        /// <summary>
        /// Gets a value indicating whether this instance uses a KNX line.
        /// </summary>
        public static bool IsUsingKnxLine(this CatalogProduct product)
        {
            var bus = product.BusType;
            // Only SMode and TP1 power supply products sit on a KNX line; ReplaceProduct uses this
            // to carry the line and segment over.
            return bus == BusType.SMode || bus == BusType.Tp1PowerSupply;
        }

        /// <summary>
        /// Gets a value indicating whether this instance uses a KNX line.
        /// </summary>
        public static bool IsUsingKnxLine(this BusDevice dev)
        {
            // Decided by the catalog product's bus type, not by the device's own BusType.
            return dev.CatalogProduct.IsUsingKnxLine();
        }

        /// <summary>
        /// Get the required auto-created devices.
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public static IReadOnlyCollection<CatalogProduct> GetRequiredAutoDevices(this BusDevice dev)
        {
            List<CatalogProduct> products = new List<CatalogProduct>();
            // The attribute holds space-separated identifiers; a missing attribute gives an empty
            // list, and identifiers the library cannot resolve are skipped.
            string reqDevAttr = dev.GetAttributeValue("required-auto-devices");
            if (reqDevAttr != null)
            {
                string[] reqDevs = reqDevAttr.Split(' ');
                foreach (string reqDev in reqDevs)
                {
                    CatalogProduct prod = LibraryManager.GetRequiredDevice(reqDev);
                    if (prod != null)
                    {
                        products.Add(prod);
                    }
                }
            }
            return products;
        }

        /// <summary>
        /// Gets the list of required exclusive devices.
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="isOrLogicOperation">This value is set to <c>true</c> if devices must be combined with 'or' operation.</param>
        /// <returns></returns>
        public static string[] GetRequiredExclusiveDevices(this BusDevice dev, ref bool isOrLogicOperation)
        {
            // A single '|' anywhere switches the separator and sets the flag. Example: "a|b" gives
            // ["a", "b"] with the flag true, "a b" gives ["a", "b"] with the flag false, and "a
            // b|c" gives ["a b", "c"]. The attribute must be present, as its value is read without
            // a null check.
            string reqDevs = dev.GetAttributeValue("required-exclusive-devices");
            isOrLogicOperation = reqDevs.Contains('|');
            return !isOrLogicOperation ? reqDevs.Split(' ') : reqDevs.Split('|');
        }

        /// <summary>
        /// Gets the list of required devices.
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="isOrLogicOperation">This value is set to <c>true</c> if devices must be combined with '|' operation.</param>
        /// <returns></returns>
        public static string[] GetRequiredDevices(this BusDevice dev, ref bool isOrLogicOperation)
        {
            // Same parsing as GetRequiredExclusiveDevices, applied to the "required-devices"
            // attribute, which must likewise be present.
            string reqDevs = dev.GetAttributeValue("required-devices");
            isOrLogicOperation = reqDevs.Contains('|');
            return !isOrLogicOperation ? reqDevs.Split(' ') : reqDevs.Split('|');
        }

        /// <summary>
        /// Gets the required device type.
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public static string GetRequiredDeviceType(this BusDevice dev)
        {
            // Returns null when the device has no such attribute.
            return dev.GetAttributeValue("required-device-type");
        }

        #region Helper methods

        internal static string GetParameterValue(this BusDevice dev, string paramId)
        {
            // A missing parameter gives null instead of throwing.
            BusParameter param = dev.GetParameter(paramId);
            return param?.Value;
        }

        internal static string GetAttributeValue(this BusDevice dev, string attrId)
        {
            // A missing attribute gives null; the Required* methods above rely on this.
            BusAttribute attr = dev.GetAttribute(attrId);
            return attr?.Value;
        }
        #endregion //Helper methods

        /// <summary>
        /// Upgrades stored rows when the library revision is newer: it adds missing parameter and
        /// attribute rows with default values, deletes rows whose definitions no longer exist,
        /// drops sections and instructions absent from the product, updates widget groups and
        /// records the new revision. It then syncs every function and, if anything changed,
        /// recomputes activation, all inside one transaction.
        /// </summary>
        internal static void SyncWithLibrary(this BusDevice dev)
        {
            bool changed = false;
            Db.BeginTrans();
            try
            {
                // Only a stored revision lower than the library's triggers the upgrade; equal or
                // higher revisions skip to the function sync.
                if (dev.ProductRev < dev.Product.Revision)
                {
                    LOG.Info("Upgrading device {0} from revision {1} to {2}", dev.Id, dev.ProductRev, dev.Product.Revision);
                    //Parameters
                    var existingParams = dev.GetParameters(false);
                    var defParams = dev.Product.Parameters;
                    // The recordset covers the device's existing rows but is used only to append
                    // the missing ones.
                    using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_PARAM where DEV_ID = " + dev.Id))
                    {
                        foreach (Parameter def in defParams)
                        {
                            var param = existingParams.FirstOrDefault(_ => _.DefinitionId == def.Id);
                            if (param == null)
                            {
                                rs.AddNew();
                                rs["DEV_ID"] = dev.Id;
                                rs["PRMD_ID"] = def.Id;
                                rs["PRM_VALUE"] = def.DefaultValue;
                                rs.Update();
                            }
                        }
                    }
                    // The parameter list was read before the inserts, so rows added just above are
                    // never considered for deletion.
                    foreach (BusParameter param in existingParams)
                    {
                        if (!defParams.Any(_ => _.Id == param.DefinitionId))
                        {
                            param.Delete();
                        }
                    }
                    var existingAttrs = dev.GetAttributes(false);
                    var defAttrs = dev.Product.Attributes;
 
                    // Attributes follow the same add-then-remove pattern as parameters.
                    using (DynaRecordset rs = Db.InsertNoAutoIncrement("select * from BUS_DEVICE_ATTRIBUTE where DEV_ID = " + dev.Id))
                    {
                        foreach (Library.Commons.Attribute def in defAttrs)
                        {
                            var attr = existingAttrs.FirstOrDefault(_ => _.DefinitionId == def.Id);
                            if (attr == null)
                            {
                                rs.AddNew();
                                rs["DEV_ID"] = dev.Id;
                                rs["ATTRD_ID"] = def.Id;
                                rs["ATTR_VALUE"] = def.Value;
                                rs.Update();
                            }
                        }
                    }
                    foreach (BusAttribute attr in existingAttrs)
                    {
                        if (!defAttrs.Any(_ => _.Id == attr.DefinitionId))
                        {
                            attr.Delete();
                        }
                    }
                    //Sections
                    var stdSectDef = string.Join(",", dev.Product.Sections.Select(s => Db.Str(s.Id)));
                    // When the product defines no sections the list is empty, the delete is
                    // skipped, and the existing section rows stay in place.
                    if (stdSectDef.Length > 0)
                    {
                        Db.Exec("delete from BUS_DEVICE_SECTION where DEV_ID = " + dev.Id + " and SECT_ID not in (" + stdSectDef + ")");
                    }
                    var stdInstrDef = string.Join(",", dev.Product.Instructions.Select(i => Db.Str(i.Id)));
                    // Instructions follow the same rule: an empty product list keeps every stored
                    // instruction row.
                    if (stdInstrDef.Length > 0)
                    {
                        Db.Exec("delete from BUS_DEVICE_INSTRUCTION where DEV_ID = " + dev.Id + " and INSTR_ID not in (" + stdInstrDef + ")");
                    }
                    WidgetGroupDesigner.UpdateWidgetGroups(dev, dev.Product.WidgetGroups);
                    // The revision is written only after every step above, so a failure leaves
                    // ProductRev unchanged and the upgrade condition still holds.
                    dev.ProductRev = dev.Product.Revision;
                    dev.Save();
                    changed = true;
                }
                foreach (BusFunction function in dev.GetAllFunctions())
                {
                    // Every function is synced even when the device revision was already current.
                    bool funcChanged = BusFunctionDesigner.SyncWithLibrary(function);
                    if (funcChanged)
                    {
                        changed = true;
                    }
                }
                if (changed)
                {
                    // Activation is recomputed only when the device or at least one of its
                    // functions changed.
                    ActivationProcessor processor = new ActivationProcessor(dev);
                    processor.ComputeActivation(false);
                    processor.Commit();
                }
                Db.CommitTrans();
            }
            catch (System.Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Gets the consumption of the device.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static double GetConsumption(this BusDevice device)
        {
            // Taken from the catalog product, so all devices of one product report the same value.
            return device.CatalogProduct.Consumption;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a dummy device.
        /// </summary>
        internal static bool IsDummy(this BusDevice device)
        {
            // A device is a dummy when its catalog product carries the "dummy" tag.
            return IsDummy(device.CatalogProduct);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a dummy device.
        /// </summary>
        internal static bool IsDummy(this CatalogProduct prod)
        {
            return prod.HasTag("dummy");
        }

        /// <summary>
        /// Indicates whether this device may contain functions that support standard supervision.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        internal static bool IsStandardSupervision(this BusDevice device)
        {
            // SpaceLYnk devices always count; other devices need the "standard-supervision" tag on
            // their product.
            return device.BusType == BusType.SpaceLYnk || device.Product.HasTag("standard-supervision");
        }

        /// <summary>
        /// Indicates whether the product is a line coupler.
        /// </summary>
        public static bool IsLineCoupler(this BusDevice dev)
        {
            // Decided by the "line-coupler" tag on the catalog product.
            return IsLineCoupler(dev.CatalogProduct);
        }

        /// <summary>
        /// Indicates whether the product is a line coupler.
        /// </summary>
        public static bool IsLineCoupler(this CatalogProduct prod)
        {
            return prod.HasTag("line-coupler");
        }

        /// <summary>
        /// Gets the line coupler type of the device.
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public static LineCouplerType GetLineCouplerType(this BusDevice dev)
        {
            string idAttr = dev.GetAttributeValue("line-coupler");
            // The attribute's integer text is cast to the enum; a missing attribute gives Unknown,
            // and text that is not an integer makes int.Parse throw.
            return idAttr != null ? (LineCouplerType)int.Parse(idAttr) : LineCouplerType.Unknown;
        }

        /// <summary>
        /// Indicates whether the product is an IP coupler.
        /// </summary>
        public static bool IsIpCoupler(this BusDevice dev)
        {
            // Decided by the "ip-coupler" tag on the catalog product.
            return IsIpCoupler(dev.CatalogProduct);
        }

        /// <summary>
        /// Indicates whether the product is an IP coupler.
        /// </summary>
        public static bool IsIpCoupler(this CatalogProduct prod)
        {
            return prod.HasTag("ip-coupler");
        }

        /// <summary>
        /// Gets the minimum current that the device is capable of measuring.
        /// </summary>
        public static int GetMeterCurrentMin(this CatalogProduct prod)
        {
            return prod.GetMeterCurrent(false);
        }
        /// <summary>
        /// Gets the maximum current that the device is capable of measuring.
        /// </summary>
        public static int GetMeterCurrentMax(this CatalogProduct prod)
        {
            return prod.GetMeterCurrent(true);
        }
        /// <summary>
        /// Reads "meter-current-max" when max is true and "meter-current-min" otherwise; a missing
        /// attribute gives 0, and text that is not an integer makes int.Parse throw.
        /// </summary>
        private static int GetMeterCurrent(this CatalogProduct prod, bool max)
        {
            string attr;
            if (prod.Attributes.TryGetValue("meter-current-" + (max ? "max" : "min"), out attr))
            {
                return int.Parse(attr);
            }
            return 0;
        }

        /// <summary>
        /// Gets a collection of supported wiring types.
        /// </summary>
        public static IEnumerable<string> GetMeterWiringTypes(this CatalogProduct prod)
        {
            string attr;
            if (prod.Attributes.TryGetValue("meter-wiring-types", out attr))
            {
                // Wiring types are space-separated; a missing attribute gives an empty sequence.
                return attr.Split(' ');
            }
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Gets the model number of this device.
        /// </summary>
        public static string Model(this BusDevice device)
        {
            // The reference's model is used when a reference exists and its model is not null;
            // otherwise the catalog model is returned.
            return device.Reference?.Model ?? device.CatalogProduct.Model;
        }

        public static string GetBusinessCategory(this BusDevice dev)
        {
            // A null device gives null, as does a device with no "business-category" attribute;
            // otherwise the first matching attribute's value is returned.
            if (dev == null) return null;
            var cat = dev.GetAttributes().FirstOrDefault(a => a.Definition.Id == "business-category");
            return cat?.Value;
        }
    }
}
