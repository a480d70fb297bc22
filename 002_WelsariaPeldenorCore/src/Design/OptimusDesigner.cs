/*
 * Classifies catalog products and bus devices as Optimus masters or extensions from their catalog
 * tags and bus type, and reads a master's extensions from the database. It also sets the master's
 * extension and channel parameters through an ActivationProcessor. Channel ids take the form
 * optimus.master.<function><n> or optimus.ext<p>.<function><n>. Builder methods produce these ids,
 * and a regex parses them back into OptimusChannelId. A power device type is mapped to a channel
 * function. IsConnectableWithAdaptation decides whether a master channel could take that function,
 * and AdaptFunctionToPowerDevice applies it through SetChannelFunction. Methods with an optional
 * processor either add to the caller's batch or compute and commit on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;

using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Additional facilities for designing Optimus devices.
    /// </summary>
    public static class OptimusDesigner
    {
        /// <summary>
        /// Master tags decide which extensions fit: a MasterSwitch master accepts only switch
        /// extensions, while a MasterDim master accepts both switch and dim extensions.
        /// </summary>
        const string MasterSwitch = "optimus.master.switch";
        const string MasterDim = "optimus.master.dim";

        internal const string ExtensionSwitch = "optimus.extension.switch";
        internal const string ExtensionDim = "optimus.extension.dim";

        internal const string ChannelFunctionSwitch = "switch";
        internal const string ChannelFunctionShutter = "shutter";
        internal const string ChannelFunctionBlind = "blind";
        internal const string ChannelFunctionDim = "dim";

        /// <summary>
        /// Matched exactly by GetChannelFunction, as are the two switching types; blind and shutter
        /// types are matched by prefix instead.
        /// </summary>
        internal static readonly ICollection<string> DimmingPowerDeviceTypes = new string[]
            { "dimming250W", "dimming300W", "dimming350W" };

        internal const string SwitchingPowerDeviceType1 = "switching10A";
        internal const string SwitchingPowerDeviceType2 = "switching16A";
        internal const string BlindPowerDeviceType = "blind230V";
        internal const string ShutterPowerDeviceType = "shutter230V";

        /// <summary>
        /// Groups are 1 = master or ext, 2 = an optional single-digit position, 3 = function, 4 =
        /// channel number. For example, "optimus.ext1.switch3" gives "ext", "1", "switch", "3", and
        /// "optimus.master.blind2" gives "master", "", "blind", "2".
        /// </summary>
        static readonly Regex OptimusChannelIdParser = new Regex(@"optimus\.(\D+)(\d?)\.(\D+)(\d+)");

        /// <summary>
        /// Tell whether the product is a master Optimus.
        /// </summary>
        public static bool IsOptimusMaster(this CatalogProduct prod)
        {
            if (prod == null)
                throw new ArgumentNullException(nameof(prod));

            // Either master tag is enough; the kind of master is read separately by GetMasterType.
            return prod.HasTag(MasterSwitch) || prod.HasTag(MasterDim);
        }

        /// <summary>
        /// Tell whether the device is a master Optimus.
        /// </summary>
        public static bool IsOptimusMaster(this BusDevice dev)
        {
            if (dev == null)
                throw new ArgumentNullException(nameof(dev));

            return dev.CatalogProduct.IsOptimusMaster();
        }

        internal static bool IsOptimusExtension(this CatalogProduct prod)
        {
            // Only the bus type is checked here, not the extension tags.
            return prod.BusType == BusType.Extension;
        }

        internal static bool IsOptimusExtension(this BusDevice dev)
        {
            return dev.CatalogProduct.IsOptimusExtension();
        }

        /// <summary>
        /// Tell whether the product is an extension for the master device.
        /// </summary>
        public static bool IsExtensionOf(this CatalogProduct prod, BusDevice device)
        {
            if (prod == null)
                throw new ArgumentNullException(nameof(prod));
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            // A product that is not on the extension bus never qualifies, whatever its tags.
            if (prod.BusType != BusType.Extension)
                return false;
            // The switch-master tag is tested first, so a device carrying both master tags is
            // treated as a switch master.
            if (device.CatalogProduct.HasTag(MasterSwitch))
                return prod.HasTag(ExtensionSwitch);
            if (device.CatalogProduct.HasTag(MasterDim))
                return prod.HasTag(ExtensionSwitch) || prod.HasTag(ExtensionDim);

            return false;
        }

        /// <summary>
        /// Obtain the extensions of the master Optimus.
        /// Only a master device may have extensions.
        /// </summary>
        public static IReadOnlyCollection<BusDevice> GetExtensions(this BusDevice dev)
        {
            if (dev == null)
                throw new ArgumentNullException(nameof(dev));

            var list = new List<BusDevice>();

            // A non-master gets an empty list and no query is run.
            if (dev.IsOptimusMaster())
            {
                // Ordering by EXTDEV_POSITION makes the list order follow the slot positions.
                string sql = $"select DEV_ID from EXTENSION_DEVICE where EXTDEV_MASTER = {dev.Id} order by EXTDEV_POSITION";

                // The forward-only recordset is disposed by the using block. Each row loads a new
                // BusDevice by id, with DEV_ID defaulting to 0 when the column is empty.
                using (ForwardRecordset rs = Db.Forward(sql, false))
                    while (!rs.EOF)
                    {
                        BusDevice child = new BusDevice();
                        child.LoadFromId(rs.Int("DEV_ID", 0));
                        list.Add(child);
                        rs.MoveNext();
                    }
            }

            return list;
        }

        /// <summary>
        /// Obtain the maximum number of extensions, that is 2 for a master device and 0 for
        /// any other device.
        /// </summary>
        public static int GetMaxExtensionsCount(this BusDevice dev)
        {
            if (dev == null)
                throw new ArgumentNullException(nameof(dev));

            // Consistent with GetExtensions, which returns devices only for masters.
            return dev.IsOptimusMaster() ? 2 : 0;
        }

        internal static OptimusExtensionType GetExtensionType(this CatalogProduct prod)
        {
            // The switch tag wins if both are present. A product with neither tag gets the enum's
            // default value.
            return prod.HasTag(ExtensionSwitch) ? OptimusExtensionType.Switch :
                prod.HasTag(ExtensionDim) ? OptimusExtensionType.Dim :
                default(OptimusExtensionType);
        }

        internal static OptimusExtensionType GetExtensionType(this BusDevice device)
        {
            return device.CatalogProduct.GetExtensionType();
        }

        internal static OptimusMasterType GetMasterType(this CatalogProduct prod)
        {
            // Same precedence as GetExtensionType: the switch tag first, then dim, otherwise the
            // default value.
            return prod.HasTag(MasterSwitch) ? OptimusMasterType.Switch :
                prod.HasTag(MasterDim) ? OptimusMasterType.Dim :
                default(OptimusMasterType);
        }

        internal static OptimusMasterType GetMasterType(this BusDevice dev)
        {
            return dev.CatalogProduct.GetMasterType();
        }

        /// <summary>
        /// Set or reset the extension of the given position in the master.
        /// If proc is not null then an activation processor was previously created and must be used, otherwise
        /// the new parameters of the activation processor must be applied immediately.
        /// </summary>
        internal static void SetExtensionActivation(this BusDevice master, int position, OptimusExtensionType type, bool active, ActivationProcessor proc = null)
        {
            // Without a caller's processor, one is created for this master and committed at the
            // end of the method.
            ActivationProcessor actProc = proc ?? new ActivationProcessor(master);
            // The parameter id comes from the slot, so position 2 reads optimus.ext2.type.
            ProcessingParameter param = actProc.GetProcessingParameter((string)null, $"optimus.ext{position}.type");
            if (param == null)
                throw new ArgumentException($"The parameter optimus.ext{position}.type does not exist in the product {master.Product.Id}");
            // The stored value is the list item's Value, looked up by the item's Id, so the
            // product definition must declare the items used below.
            var listItems = param.Parameter.ProductParameter.Def.Type.ListParameter.Items;
            string value = null;
            if (active)
            {
                // Any type other than Switch or Dim leaves value null and throws below.
                switch (type)
                {
                    case OptimusExtensionType.Switch:
                        value = listItems.FirstOrDefault(a => a.Id == "optimus.switch")?.Value;
                        break;
                    case OptimusExtensionType.Dim:
                        value = listItems.FirstOrDefault(a => a.Id == "optimus.dim")?.Value;
                        break;
                }
                if (value == null)
                    throw new ArgumentException($"The extension type {type} is not supported");
            }
            else
            {
                // Deactivating writes the list item with id optimus.disabled.
                value = listItems.FirstOrDefault(a => a.Id == "optimus.disabled")?.Value;
                if (value == null)
                    throw new ArgumentException($"The parameter optimus.ext{position}.type is missing 'optimus.disabled' in the product {master.Product.Id}");
            }

            param.Value = value;

            actProc.AddUpdatedParameter(param, false);
            // Standalone use computes activation and commits here. With a caller's processor, both
            // steps are left to the caller.
            if (proc == null)
            {
                actProc.ComputeActivation(true);
                actProc.Commit();
            }
        }

        internal static string GetMasterChannelId(int channelNumber, string channelFunction)
        {
            // For example, channelNumber 3 with "switch" gives optimus.master.switch3.
            return $"optimus.master.{channelFunction}{channelNumber}";
        }

        internal static string GetExtensionChannelId(int extensionPosition, int channelNumber, string channelFunction)
        {
            // For example, position 1, channel 2 and "dim" give optimus.ext1.dim2.
            return $"optimus.ext{extensionPosition}.{channelFunction}{channelNumber}";
        }

        /// <summary>
        /// Id of the list parameter that selects a master channel's function, e.g.
        /// optimus.master.channel1.
        /// </summary>
        internal static string GetMasterChannelFunctionParamId(int channelNumber)
        {
            return $"optimus.master.channel{channelNumber}";
        }

        internal static string GetExtensionChannelFunctionParamId(int extensionPosition, int channelNumber)
        {
            return $"optimus.ext{extensionPosition}.channel{channelNumber}";
        }

        internal static BusFunction SetChannelFunction(this BusDevice master, int extensionPosition, int channelNumber, string channelFunction, ActivationProcessor proc = null)
        {
            // Position 0 selects master ids; any other value selects extension ids.
            bool isMaster = extensionPosition == 0;

            // Dim skips the parameter change and only looks up the dim function below.
            if (channelFunction != ChannelFunctionDim)
            {
                ActivationProcessor actProc = proc ?? new ActivationProcessor(master);

                string channelFuncParamId = isMaster ? GetMasterChannelFunctionParamId(channelNumber) :
                    GetExtensionChannelFunctionParamId(extensionPosition, channelNumber);
                ProcessingParameter param = actProc.GetProcessingParameter((string)null, channelFuncParamId);
                if (param == null)
                    throw new ArgumentException($"The parameter {channelFuncParamId} does not exist in the product {master.Product.Id}");
                // The list item id is optimus. plus the function, e.g. "shutter" gives
                // "optimus.shutter".
                string paramValueId = $"optimus.{channelFunction}";
                param.Value = param.Parameter.ProductParameter.Def.Type.ListParameter.Items.FirstOrDefault(a => a.Id == paramValueId)?.Value;
                if (param.Value == null)
                    throw new ArgumentException($"The parameter {channelFuncParamId} is missing the value {paramValueId} in the product {master.Product.Id}");

                // The second argument is true only when this method owns the processor.
                actProc.AddUpdatedParameter(param, proc == null);
                if (proc == null)
                {
                    actProc.ComputeActivation(true);
                    actProc.Commit();
                }
            }

            // The id is built with the requested function. For example, master channel 1 set to
            // blind yields optimus.master.blind1, so the returned function is the one for the new
            // function.
            string channelId = isMaster ? GetMasterChannelId(channelNumber, channelFunction) : GetExtensionChannelId(extensionPosition, channelNumber, channelFunction);
            BusFunction func = master.GetFunction(channelId);
            if (func == null)
                throw new ArgumentException($"The function {channelId} does not exist in the product {master.Product.Id}");

            return func;
        }

        internal static ConnectabilityStatus IsConnectableWithAdaptation(string powerDeviceType, BusFunction func)
        {
            // An unknown or null power device type maps to null and ends as incompatible.
            string chanFunc = GetChannelFunction(powerDeviceType);
            if (chanFunc != null)
            {
                // Only master channels are considered here; channels whose device is not a master
                // fall through to incompatible.
                if (((BusDevice)func.Device).IsOptimusMaster())
                {
                    OptimusChannelId optimusChannelId = GetOptimusChannelId(func);
                    // A switching power device may go on a master channel currently set to blind
                    // or shutter.
                    if (chanFunc == ChannelFunctionSwitch &&
                        (optimusChannelId.ChannelFunction == ChannelFunctionBlind || optimusChannelId.ChannelFunction == ChannelFunctionShutter))
                    {
                        return ConnectabilityStatus.ConnectableWithAdaptation;
                    }

                    // A blind power device may go on a shutter channel.
                    if (chanFunc == ChannelFunctionBlind && optimusChannelId.ChannelFunction == ChannelFunctionShutter)
                    {
                        return ConnectabilityStatus.ConnectableWithAdaptation;
                    }

                    // Blind or shutter devices may use an odd switch channel, which pairs with the
                    // next even one. For example, channel 3 pairs with channel 4.
                    if ((chanFunc == ChannelFunctionBlind || chanFunc == ChannelFunctionShutter) && optimusChannelId.ChannelFunction == ChannelFunctionSwitch
                        && (optimusChannelId.ChannelNumber % 2 == 1))
                    {
                        // The first channel of a couple can adapt to Blind/Shutter if its peer is not connected
                        optimusChannelId.ChannelNumber++;
                        // ToString rebuilds the id with the incremented number, e.g.
                        // optimus.master.switch3 becomes optimus.master.switch4.
                        BusFunction peerFunc = ((BusDevice)func.Device).GetFunction(optimusChannelId.ToString());
                        // The adaptation is allowed only while the peer channel of the pair is
                        // unconnected.
                        if (!peerFunc.IsConnected)
                        {
                            return ConnectabilityStatus.ConnectableWithAdaptation;
                        }
                    }
                }
            }
            // Every other combination, including any dim request, is reported as incompatible.
            return ConnectabilityStatus.IncompatiblePowerDeviceType;
        }

        internal static BusFunction AdaptFunctionToPowerDevice(BusFunction func, PowerDevice pow)
        {
            // No processor is passed on, so SetChannelFunction computes and commits the change at
            // once. A null position, as on a master channel, becomes 0 and so takes the master
            // path.
            string chanFunc = GetChannelFunction(PowerDesigner.GetPowerDeviceType(pow));
            OptimusChannelId optimusChannelId = GetOptimusChannelId(func);
            return ((BusDevice)func.Device).SetChannelFunction(optimusChannelId.ExtensionPosition.GetValueOrDefault(), optimusChannelId.ChannelNumber, chanFunc);
        }

        private static string GetChannelFunction(string powerDeviceType)
        {
            if (powerDeviceType != null)
            {
                // Switching types must match exactly.
                if (powerDeviceType == SwitchingPowerDeviceType1 || powerDeviceType == SwitchingPowerDeviceType2)
                {
                    return ChannelFunctionSwitch;
                }
                // Prefix match, so any type starting with blind230V counts as blind.
                if (powerDeviceType.StartsWith(BlindPowerDeviceType))
                {
                    return ChannelFunctionBlind;
                }
                if (powerDeviceType.StartsWith(ShutterPowerDeviceType))
                {
                    return ChannelFunctionShutter;
                }
                if (DimmingPowerDeviceTypes.Contains(powerDeviceType))
                {
                    return ChannelFunctionDim;
                }
            }
            return null;
        }

        private static OptimusChannelId GetOptimusChannelId(BusFunction func)
        {
            // The function's channel id is parsed; an id that does not fit the pattern gives null.
            Match match = OptimusChannelIdParser.Match(func.Channel.Id);

            if (match.Success)
            {
                // IsMaster is true only when group 1 is exactly "master". An empty group 2 leaves
                // the position null.
                return new OptimusChannelId
                {
                    IsMaster = match.Groups[1].Value == "master",
                    ExtensionPosition = !string.IsNullOrEmpty(match.Groups[2].Value) ? int.Parse(match.Groups[2].Value) : (int?)null,
                    ChannelFunction = match.Groups[3].Value,
                    ChannelNumber = int.Parse(match.Groups[4].Value),
                };
            }

            return null;
        }

        /// <summary>
        /// The properties are settable so a caller can change ChannelNumber and rebuild the id with
        /// ToString.
        /// </summary>
        class OptimusChannelId
        {
            public bool IsMaster { get; set; }
            public int? ExtensionPosition { get; set; }
            public string ChannelFunction { get; set; }
            public int ChannelNumber { get; set; }
            public override string ToString()
            {
                // An extension id needs ExtensionPosition to have a value.
                if (!IsMaster)
                {
                    return GetExtensionChannelId(ExtensionPosition.Value, ChannelNumber, ChannelFunction);
                }
                else
                {
                    return GetMasterChannelId(ChannelNumber, ChannelFunction);
                }
            }
        }
    }
}
