using System;

namespace Welsaria.Peldenor.Core.Configuration.Ets
{
    /// <summary>
    /// The device has no parameter of that Sid, or it is hidden by the parameters set so far.
    /// </summary>
    [Serializable]
    public class ParameterNotFoundException : Exception
    {
    }
}
