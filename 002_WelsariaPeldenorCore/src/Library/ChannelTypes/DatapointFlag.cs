namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    /// <summary>
    ///     KNX flags applied to a SABRE datapoint since R7
    /// </summary>
    public enum DatapointFlag
    {
        I = 1,
        O = 2,
        OV = 3,
        IX = 4
    }
}
