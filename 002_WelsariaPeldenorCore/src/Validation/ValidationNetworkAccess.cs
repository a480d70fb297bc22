/*
 * Carries out validation actions on a ValidableFunction. It finds the group address of one of the
 * function's datapoints and hands the write to a bus-specific access object, and SMode is the only
 * bus handled. Each action method runs CheckFunction first, then CheckGroupAddress with a fixed
 * datapoint id, then switches on the bus type of the function's device. The SModeNetworkAccess
 * property must be set beforehand, or CheckFunction throws. Presence checks go through PingAsync
 * the same way, and unsupported buses simply report false.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Validation.SMode;
using System.Linq;
using System.Threading.Tasks;

namespace Welsaria.Peldenor.Core.Validation
{
    /// <summary>
    /// Provides access to a network to test a <see cref="ValidableFunction">validable function</see>.
    /// </summary>
    public class ValidationNetworkAccess
    {
        /// <summary>
        /// Set by the caller. Every SMode action and presence check uses it, so it must be assigned
        /// before those are called.
        /// </summary>
        public SModeNetworkAccess SModeNetworkAccess { get; set; }

        /// <summary>
        /// Indicates whether the device can be detected/pinged back. If not and you ping it nothing will happen.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public bool IsDeviceDetectable(BusDevice device)
        {
            // Only SMode devices count as detectable, which matches the one bus that
            // CheckDevicePresenceAsync actually pings.
            switch (device.BusType)
            {
                case Library.Products.BusType.SMode:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Asynchronously pings a device and detects whether it is present.
        /// </summary>
        /// <param name="device"></param>
        /// <returns>Whether the device is present (i.e. has replied).</returns>
        public async Task<bool> CheckDevicePresenceAsync(BusDevice device)
        {
            // Any other bus returns false without touching the network, so false can mean absent
            // or not checkable. IsDeviceDetectable tells these two cases apart.
            switch (device.BusType)
            {
                case Library.Products.BusType.SMode:
                    // Exceptions from PingAsync reach the caller, including ArgumentException,
                    // InvalidOperationException for a device with no address, and
                    // BusInterfaceNotAvailableException.
                    return await SModeNetworkAccess.PingAsync(device).ConfigureAwait(false);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Finds the appropriate group address for a given function and a given datapoint.
        /// </summary>
        /// <param name="func"></param>
        /// <param name="datapointId"></param>
        /// <returns></returns>
        public int? FindGroupAddress(ValidableFunction func, string datapointId)
        {
            // The datapoint is matched by its widget datapoint's SupervisionId, not by its own Id.
            // A null widget group type or no match gives null, and the method returns null.
            Library.ChannelTypes.Datapoint dp = func.WidgetGroupType?.Datapoints.FirstOrDefault(d => d.WidgetDatapoint.SupervisionId == datapointId)?.Datapoint;
            if (dp != null)
            {
                // Group addresses are then filtered by the matched datapoint's own Id.
                var groupAddresses = func.GroupAddresses.Where(g => g.DatapointId == dp.Id);
                GroupAddress groupAddress = null;
                // An output datapoint takes the first matching address. An input datapoint only
                // accepts one flagged IsSupervision, so if none of its addresses has that flag the
                // result is null.
                if (dp.IsOutput)
                {
                    groupAddress = groupAddresses.FirstOrDefault();
                }
                else
                {
                    groupAddress = groupAddresses.FirstOrDefault(g => g.IsSupervision);
                }
                return groupAddress?.Address;
            }
            return null;
        }

        /// <summary>
        /// Asynchronously switches on the function.
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public async Task SwitchOnAsync(ValidableFunction func)
        {
            // Throws InvalidOperationException, before anything is written, if the function has no
            // widget, has no bus function, is on an unsupported bus, or is on SMode with no access
            // object set.
            CheckFunction(func);
            // Throws GroupAddressNotFoundException when no usable address exists for the "OO"
            // datapoint.
            int groupAddress = CheckGroupAddress(func, "OO");
            // This switch has no default, because CheckFunction has already rejected every bus
            // except SMode.
            switch ((func.BusFunction.Device as BusDevice).BusType)
            {
                case Library.Products.BusType.SMode:
                    // Ends as a write of 1 to the group address.
                    await SModeNetworkAccess.WriteOnOffAsync(groupAddress, true).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously switches off the function.
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public async Task SwithOffAsync(ValidableFunction func)
        {
            CheckFunction(func);
            int groupAddress = CheckGroupAddress(func, "OO");
            switch ((func.BusFunction.Device as BusDevice).BusType)
            {
                case Library.Products.BusType.SMode:
                    // Writes 0 to the same "OO" address that SwitchOnAsync uses.
                    await SModeNetworkAccess.WriteOnOffAsync(groupAddress, false).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously opens the function.
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public async Task OpenShutterAsync(ValidableFunction func)
        {
            CheckFunction(func);
            // Open and close both use the "MUD" datapoint, while stop uses a separate "SSUD"
            // datapoint.
            int groupAddress = CheckGroupAddress(func, "MUD");
            switch ((func.BusFunction.Device as BusDevice).BusType)
            {
                case Library.Products.BusType.SMode:
                    // Opening ends as a write of 0, because SModeNetworkAccess inverts the flag.
                    await SModeNetworkAccess.WriteOpenCloseShutterAsync(groupAddress, true).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously closes the function.
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public async Task CloseShutterAsync(ValidableFunction func)
        {
            CheckFunction(func);
            int groupAddress = CheckGroupAddress(func, "MUD");
            switch ((func.BusFunction.Device as BusDevice).BusType)
            {
                case Library.Products.BusType.SMode:
                    // Closing ends as a write of 1.
                    await SModeNetworkAccess.WriteOpenCloseShutterAsync(groupAddress, false).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously stops the function.
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public async Task StopShutterAsync(ValidableFunction func)
        {
            CheckFunction(func);
            int groupAddress = CheckGroupAddress(func, "SSUD");
            switch ((func.BusFunction.Device as BusDevice).BusType)
            {
                case Library.Products.BusType.SMode:
                    // Stop always writes 1 to the "SSUD" address.
                    await SModeNetworkAccess.WriteStopShutterAsync(groupAddress).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously activates a scene.
        /// </summary>
        /// <param name="func"></param>
        /// <param name="sceneNumber"></param>
        /// <returns></returns>
        public async Task ActivateSceneAsync(ValidableFunction func, int sceneNumber)
        {
            CheckFunction(func);
            // Activation and learning share the "SN" address and differ only in the payload:
            // learning adds 128 to the six-bit scene number.
            var groupAddress = CheckGroupAddress(func, "SN");
            switch ((func.BusFunction.Device as BusDevice).BusType)
            {
                case Library.Products.BusType.SMode:
                    // Scene numbers above 63 keep only their low six bits, so 70 is sent as 6.
                    await SModeNetworkAccess.WriteSceneActivationAsync(groupAddress, sceneNumber).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously learns a scene.
        /// </summary>
        /// <param name="func"></param>
        /// <param name="sceneNumber"></param>
        /// <returns></returns>
        public async Task LearnSceneAsync(ValidableFunction func, int sceneNumber)
        {
            CheckFunction(func);
            var groupAddress = CheckGroupAddress(func, "SN");
            switch ((func.BusFunction.Device as BusDevice).BusType)
            {
                case Library.Products.BusType.SMode:
                    await SModeNetworkAccess.WriteSceneLearningAsync(groupAddress, sceneNumber).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously starts increasing brightness.
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public async Task IncrementDimmingAsync(ValidableFunction func)
        {
            CheckFunction(func);
            // Increment and decrement share the "DC" address. The payload is 15 for increment and
            // 7 for decrement.
            var groupAddress = CheckGroupAddress(func, "DC");
            switch ((func.BusFunction.Device as BusDevice).BusType)
            {
                case Library.Products.BusType.SMode:
                    await SModeNetworkAccess.WriteIncrementalDimmingAsync(groupAddress, true).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously starts decreasing brightness.
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public async Task DecrementDimmingAsync(ValidableFunction func)
        {
            CheckFunction(func);
            var groupAddress = CheckGroupAddress(func, "DC");
            switch ((func.BusFunction.Device as BusDevice).BusType)
            {
                case Library.Products.BusType.SMode:
                    await SModeNetworkAccess.WriteIncrementalDimmingAsync(groupAddress, false).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// The order of checks matters: Widget and BusFunction are checked for null before
        /// func.BusDevice is read, so the switch below never runs without a bus function.
        /// </summary>
        private void CheckFunction(ValidableFunction func)
        {
            // Reading Widget may trigger the first, cached lookup of the validation widget group
            // type.
            if (func.Widget == null)
            {
                throw new System.InvalidOperationException("The function has no validation widget");
            }
            if (func.BusFunction == null)
            {
                throw new System.InvalidOperationException("The function has no associated bus function");
            }
            // Unsupported buses fail here, which is why the switch in each action method needs no
            // default.
            switch (func.BusDevice.BusType)
            {
                case Library.Products.BusType.SMode:
                    if (SModeNetworkAccess == null)
                    {
                        throw new System.InvalidOperationException("The function belongs to a SMode device but no SModeNetworkAccess was provided");
                    }
                    break;
                default:
                    throw new System.InvalidOperationException("The function belongs to a device whose bus is not supported: " + func.BusDevice.BusType);
            }
        }

        /// <summary>
        /// Turns a missing address into GroupAddressNotFoundException, so each action always gets a
        /// plain int.
        /// </summary>
        private int CheckGroupAddress(ValidableFunction func, string datapointId)
        {
            int? groupAddress = FindGroupAddress(func, datapointId);
            if (!groupAddress.HasValue)
            {
                throw new GroupAddressNotFoundException();
            }
            return groupAddress.Value;
        }
    }
}
