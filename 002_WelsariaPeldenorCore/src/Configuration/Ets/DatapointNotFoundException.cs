using System;

namespace Welsaria.Peldenor.Core.Configuration.Ets
{
    /// <summary>
    /// The device has no datapoint (group object) of that Sid.
    /// </summary>
    [Serializable]
    public class DatapointNotFoundException : Exception
    {
    }
}
