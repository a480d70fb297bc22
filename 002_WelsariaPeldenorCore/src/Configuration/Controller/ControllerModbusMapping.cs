namespace Welsaria.Peldenor.Core.Configuration.Controller
{
    /// <summary>
    /// Maps a group address of the bus to a register of a Modbus device
    /// </summary>
    public class ControllerModbusMapping
    {
        /// <summary>
        /// The group address (numeric form, as GroupAddress.Address)
        /// </summary>
        public int BusAddress { get; internal set; }

        /// <summary>
        /// The Modbus register address (the bus id of the channel's Modbus datapoint)
        /// </summary>
        public int RegisterAddress { get; internal set; }

        /// <summary>
        /// Minimum change of the value before it is sent again, from the function's
        /// "&lt;datapoint&gt;-value-send-delta" parameter; null when the function has none
        /// </summary>
        public int? ValueDelta { get; internal set; }

        public override string ToString()
        {
            return $"{BusAddress} <-> {RegisterAddress}" + (ValueDelta.HasValue ? $" (delta {ValueDelta})" : "");
        }
    }
}
