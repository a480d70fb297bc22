using System.Threading.Tasks;

namespace Welsaria.Peldenor.Core.Configuration.Ets
{
    /// <summary>
    /// The KNX bus as the ETS engine reaches it through its bus interface. Both methods throw
    /// InvalidOperationException when no bus interface is there.
    /// </summary>
    public interface IEtsRuntimeNetwork
    {
        /// <summary>
        /// Whether the device at the individual address answers
        /// </summary>
        Task<bool> PingAsync(int individualAddress);

        /// <param name="less7Bits">the value fits in the 6 bits of the telegram itself</param>
        Task GroupCommunicationWriteAsync(int groupAddress, bool less7Bits, byte[] data);
    }
}
