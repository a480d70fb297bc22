namespace Welsaria.Peldenor.Core.Library.Products
{
    public enum BusType
    {
        /// <summary>
        /// Zero matches no bus type. As a filter (Domain.GetBusDevices, Line.GetDevices,
        /// CBusNetwork.GetDevices) it selects the devices of every bus type; All and Undefined
        /// are other names of this value.
        /// None comes last so that ToString gives "None" under Mono, which names an aliased value
        /// after its last member.
        /// </summary>
        All = 0,
        Undefined = 0,
        None = 0,
        SMode=1,
        Tp1PowerSupply,
        AuxiliaryPowerSupply,
        Modbus,
        SpaceLYnk,
        Unconfigurable,
        Virtual,
        CBus,
        Zigbee,
        /// <summary>
        /// Extension module of an Optimus master device: no product extension object.
        /// </summary>
        Extension
    }
}
