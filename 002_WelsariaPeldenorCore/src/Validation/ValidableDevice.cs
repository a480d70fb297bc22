/*
 * Pairs a device with its validable inputs, derives the device's state from those inputs and
 * resolves, once, the bus device used to reach it on the network.
 */
using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Validation
{
    /// <summary>
    /// Represents a device whose inputs will be validated and provides methods for which function of it to validate.
    /// </summary>
    public class ValidableDevice
    {
        private BusDevice m_busDevice;
        private bool m_busDeviceInitialized;

        public AbstractDevice Device { get; }
        /// <summary>
        /// Recomputed on every read from the inputs' aggregated states, so it follows later input
        /// and output changes without any refresh.
        /// </summary>
        public FunctionState State => Validator.GetAggregatedState(Inputs.Select(i => i.AggregatedState));
        public IEnumerable<ValidableInput> Inputs { get; }
        public BusDevice BusDevice
        {
            get
            {
                // Resolved on first read and then cached. The separate flag keeps a null result
                // cached too, so the lookup is not repeated.
                if (!m_busDeviceInitialized)
                {
                    // A power device is reached through the bus function Validator picks for it,
                    // and stays null if there is none. Any other device must itself be a BusDevice
                    // for the cast to succeed.
                    if (Device is PowerDevice)
                    {
                        BusFunction busFunction = Validator.GetValidationBusFunction((PowerDevice)Device);
                        if (busFunction != null)
                        {
                            m_busDevice = (BusDevice)busFunction.Device;
                        }
                    }
                    else
                    {
                        m_busDevice = (BusDevice)Device;
                    }
                    m_busDeviceInitialized = true;
                }
                return m_busDevice;
            }
        }

        internal ValidableDevice(AbstractDevice device, IEnumerable<ValidableInput> inputs)
        {
            Device = device;
            Inputs = inputs;
        }
    }
}
