/*
 * Sends pings and group writes to SMode devices through one network object, which the constructor
 * creates with EtsRuntimeNetworkFactory and every call then shares. Each public write builds a
 * one-byte payload and ends in GroupCommunicationWriteAsync, which turns an
 * InvalidOperationException from the network into BusInterfaceNotAvailableException. PingAsync
 * does the same, after checking the device's bus type and address.
 */
using Welsaria.Peldenor.Core.Configuration.SMode;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;
using System;
using System.Threading.Tasks;
using Welsaria.Peldenor.Core.Configuration.Ets;

namespace Welsaria.Peldenor.Core.Validation.SMode
{
    /// <summary>
    /// Provides access to a SMode network for validation purposes.
    /// </summary>
    public class SModeNetworkAccess
    {
        /// <summary>
        /// Created once per instance in the constructor, so every method can use it with no
        /// separate setup call.
        /// </summary>
        private IEtsRuntimeNetwork m_etsNetwork;

        public SModeNetworkAccess()
        {
            m_etsNetwork = EtsRuntimeNetworkFactory.Create();
        }

        /// <summary>
        /// Pings a SMode device.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public async Task<bool> PingAsync(BusDevice device)
        {
            // Non-SMode devices are rejected before the address lookup, so a wrong device fails
            // with ArgumentException rather than an address error.
            if (device.BusType != BusType.SMode)
            {
                throw new ArgumentException("The device is not of type SMode");
            }
            int? address = SModeDeviceDesigner.GetAddress(device);
            if (!address.HasValue)
            {
                throw new InvalidOperationException("The device has no individual address");
            }
            // Only the network call is inside the try: the InvalidOperationException thrown above
            // for a missing address is not in it and reaches the caller unchanged.
            try
            {
                return await m_etsNetwork.PingAsync(address.Value);
            }
            catch (InvalidOperationException)
            {
                // Callers see BusInterfaceNotAvailableException for any InvalidOperationException
                // from the network call.
                throw new BusInterfaceNotAvailableException();
            }
        }

        public async Task GroupCommunicationWriteAsync(int groupAddress, bool less7Bits, byte[] data)
        {
            try
            {
                await m_etsNetwork.GroupCommunicationWriteAsync(groupAddress, less7Bits, data);
            }
            catch (InvalidOperationException)
            {
                throw new BusInterfaceNotAvailableException();
            }
        }

        public async Task WriteOnOffAsync(int groupAddress, bool isOn)
        {
            await WriteBooleanAsync(groupAddress, isOn);
        }

        public async Task WriteOpenCloseShutterAsync(int groupAddress, bool isOpen)
        {
            // The flag is inverted before writing, so opening writes 0 and closing writes 1.
            await WriteBooleanAsync(groupAddress, !isOpen);
        }

        public async Task WriteStopShutterAsync(int groupAddress)
        {
            // Stop always writes 1.
            await WriteBooleanAsync(groupAddress, true);
        }

        public async Task WriteSceneActivationAsync(int groupAddress, int sceneNumber)
        {
            // The mask with 63 keeps only the low six bits, so scene 65 sends 1 and scene 64 sends
            // 0. Scene writes pass false for less7Bits, unlike the boolean and dimming writes.
            await GroupCommunicationWriteAsync(groupAddress, false, new byte[] { (byte)(sceneNumber & 63) });
        }

        public async Task WriteSceneLearningAsync(int groupAddress, int sceneNumber)
        {
            // The same six-bit mask plus 128, so scene 3 sends 131 and scene 67 also sends 131.
            await GroupCommunicationWriteAsync(groupAddress, false, new byte[] { (byte)((sceneNumber & 63) + 128) });
        }

        public async Task WriteIncrementalDimmingAsync(int groupAddress, bool isIncrement)
        {
            // Increment sends 15 (7 + 8) and decrement sends 7.
            await GroupCommunicationWriteAsync(groupAddress, true, new byte[] { (byte)(7 + (isIncrement ? 8 : 0)) });
        }

        private async Task WriteBooleanAsync(int groupAddress, bool isOne)
        {
            // Boolean writes send 1 or 0 with less7Bits set to true.
            await GroupCommunicationWriteAsync(groupAddress, true, new byte[] { (byte)(isOne ? 1 : 0) });
        }
    }
}
