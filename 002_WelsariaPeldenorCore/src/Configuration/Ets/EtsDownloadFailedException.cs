using System;

namespace Welsaria.Peldenor.Core.Configuration.Ets
{
    /// <summary>
    /// The download or unload of a device ended in failure, for the reason the engine gives.
    /// </summary>
    [Serializable]
    public class EtsDownloadFailedException : Exception
    {
        public EtsDownloadFailedException(string deviceId, string message)
            : base("ETS download of device " + deviceId + " failed: " + message)
        {
        }
    }
}
