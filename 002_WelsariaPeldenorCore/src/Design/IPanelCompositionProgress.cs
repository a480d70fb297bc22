/*
 * Receives progress reports as panel composition creates bus devices and power-to-function
 * connections.
 */
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
    public interface IPanelCompositionProgress
    {
        void ReportCreatedDevice(BusDevice device);
        void ReportCreatedConnection(PowerDevice powerDevice, BusFunction function);

    }
}
