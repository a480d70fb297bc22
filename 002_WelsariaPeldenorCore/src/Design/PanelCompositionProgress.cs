/*
 * Turns panel composition reports into two typed events. The explicit IPanelCompositionProgress
 * methods push either a BusDevice or a PowerDevice/BusFunction tuple into one Progress<object>,
 * and its ProgressChanged handler sorts them back by type to raise DeviceCreated or
 * ConnectionCreated. Progress<T> posts through the synchronization context captured at
 * construction, so subscribers may be called on the thread that created this object rather than on
 * the reporting thread.
 */
using Welsaria.Peldenor.Core.Model;
using System;

namespace Welsaria.Peldenor.Core.Design {
    /// <summary>
    /// Information about the progress of the panel composition
    /// </summary>
    public sealed class PanelCompositionProgress : IPanelCompositionProgress {
        /// <summary>
        /// A device was created
        /// </summary>
        public event EventHandler<PanelCompositionDeviceCreatedEventArgs> DeviceCreated;

        /// <summary>
        /// A connection was created
        /// </summary>
        public event EventHandler<PanelCompositionConnectionCreatedEventArgs> ConnectionCreated;

        private readonly Progress<object> m_progress;

        /// <summary>
        /// Create a new progress information about the panel composition
        /// </summary>
        public PanelCompositionProgress() {
            m_progress = new Progress<object>();
            m_progress.ProgressChanged += Progress_ProgressChanged;
        }

        private void Progress_ProgressChanged(object sender, object e) {
            if (e is BusDevice) {
                DeviceCreated?.Invoke(this, new PanelCompositionDeviceCreatedEventArgs((BusDevice)e));
            } else {
                // Anything that is not a BusDevice is treated as a connection.
                // ReportCreatedConnection is the only other caller of Report, and it sends exactly
                // this tuple type.
                var createdConnection = (Tuple<PowerDevice, BusFunction>)e;
                ConnectionCreated?.Invoke(this, new PanelCompositionConnectionCreatedEventArgs(createdConnection.Item1, createdConnection.Item2));
            }
        }

        void IPanelCompositionProgress.ReportCreatedDevice(BusDevice device) {
            ((IProgress<object>)m_progress).Report(device);
        }

        void IPanelCompositionProgress.ReportCreatedConnection(PowerDevice powerDevice, BusFunction function) {
            ((IProgress<object>)m_progress).Report(new Tuple<PowerDevice, BusFunction>(powerDevice, function));
        }
    }
}
