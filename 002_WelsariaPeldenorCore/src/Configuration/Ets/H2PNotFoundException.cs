using System;

namespace Welsaria.Peldenor.Core.Configuration.Ets
{
    /// <summary>
    /// The product data (H2P) of a device is missing or unknown; the message names it.
    /// </summary>
    [Serializable]
    public class H2PNotFoundException : Exception
    {
        public H2PNotFoundException(string h2p) : base(h2p)
        {
        }
    }
}
