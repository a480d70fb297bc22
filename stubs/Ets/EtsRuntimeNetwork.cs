// Stand-in for the ETS engine (it is not the real engine): its access to the KNX bus, what
// EtsRuntimeNetworkFactory loads. No bus interface is there, so every telegram fails with
// InvalidOperationException, as the engine reports a missing interface.
using System;
using System.Threading.Tasks;
using Welsaria.Peldenor.Core.Configuration.Ets;

namespace Ets
{
    public class EtsRuntimeNetwork : IEtsRuntimeNetwork
    {
        public Task<bool> PingAsync(int individualAddress) => throw new InvalidOperationException(EtsProjectManager.NO_BUS_INTERFACE);

        public Task GroupCommunicationWriteAsync(int groupAddress, bool less7Bits, byte[] data) => throw new InvalidOperationException(EtsProjectManager.NO_BUS_INTERFACE);
    }
}
