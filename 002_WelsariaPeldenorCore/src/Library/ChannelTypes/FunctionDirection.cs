namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    /// <summary>
    ///     Flow direction of a datapoint
    /// </summary>
    public enum FunctionDirection
    {
        // No direction (not a sensor, an actuator or a functional datapoint)
        None = 0,
        // I/O With a Priority flag
        Sensor = 1,
        // O/I With a Priority flag
        Actuator = 2,
        // I/O Without a Priority flag
        Functional = 3
    }
}
