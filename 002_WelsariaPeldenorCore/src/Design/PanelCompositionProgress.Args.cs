using Welsaria.Peldenor.Core.Model;
using System;

namespace Welsaria.Peldenor.Core.Design {
    /// <summary>
    /// Represents the method that will handle the Deviced Created event
    /// </summary>
    public class PanelCompositionDeviceCreatedEventArgs : EventArgs {
        /// <summary>
        /// Gets the <see cref="BusDevice"/>
        /// </summary>
        public BusDevice BusDevice { get; }

        /// <summary>
        /// Internal so these arguments are only built inside this assembly, when a composition step
        /// is reported.
        /// </summary>
        internal PanelCompositionDeviceCreatedEventArgs(BusDevice busDevice) {
            this.BusDevice = busDevice;
        }
    }

    /// <summary>
    /// Represents the method that will handle the Connection Created event
    /// </summary>
    public class PanelCompositionConnectionCreatedEventArgs : EventArgs {
        /// <summary>
        /// Gets the <see cref="PowerDevice"/>
        /// </summary>
        public PowerDevice PowerDevice { get; }

        /// <summary>
        /// Gets the <see cref="BusFunction"/>
        /// </summary>
        public BusFunction BusFunction { get; }

        /// <summary>
        /// Both values come from one reported tuple: the power device and the bus function it was
        /// connected to.
        /// </summary>
        internal PanelCompositionConnectionCreatedEventArgs(PowerDevice powerDevice, BusFunction busFunction) {
            this.PowerDevice = powerDevice;
            this.BusFunction = busFunction;
        }
    }
}
