using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Configuration.Controller
{
    /// <summary>
    /// A Modbus device of the installation as a controller sees it
    /// (see ControllerConfigurator.GetModbusDevices)
    /// </summary>
    public class ControllerModbusDevice
    {
        /// <summary>
        /// Id of the bus device in the installation
        /// </summary>
        public int DeviceId { get; internal set; }

        /// <summary>
        /// Modbus profile of the device: the bus id of its Modbus product
        /// </summary>
        public string Profile { get; internal set; }

        /// <summary>
        /// Modbus slave address of the device (0 when no address is set)
        /// </summary>
        public int Slave { get; internal set; }

        /// <summary>
        /// Name of the device
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// The group address / register pairs of the device, possibly none
        /// </summary>
        public IEnumerable<ControllerModbusMapping> Mappings { get; internal set; } = new List<ControllerModbusMapping>();

        public override string ToString()
        {
            return $"{Name} ({Profile}, slave {Slave})";
        }
    }
}
