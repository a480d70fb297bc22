namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    public enum DataFormat
    {
        /// <summary>
        /// Zero is Integer, the default for an unset format.
        /// </summary>
        Integer = 0,
        Float,
        String,
        // The other formats of a range parameter (RangeParameter: "ip", "image",
        // "zigbee-decimal2", "zigbee-illuminance").
        IpAddress,
        Image,
        ZigbeeDecimal2,
        ZigbeeIlluminance
    }
}
