namespace Welsaria.Peldenor.Core.Model
{
    public enum DeviceType
    {
        /// <summary>
        /// No device type. As a filter (Installation.GetDevices, GetMappedDevices) it selects the
        /// devices of every type; All and NotSet are other names of this value.
        /// None comes last so that ToString gives "None" under Mono, which names an aliased value
        /// after its last member.
        /// </summary>
        All = 0,
        NotSet = 0,
        None = 0,
        /// <summary>
        /// Starts at 1; same values as ProductType and FunctionType.
        /// </summary>
        Bus = 1,
        Power,
        Schematic
    }

}
