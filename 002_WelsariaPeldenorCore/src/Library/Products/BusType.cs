namespace Welsaria.Peldenor.Core.Library.Products
{
    public enum BusType
    {
        /// <summary>
        /// Starts at 1; zero matches no bus type.
        /// </summary>
        SMode=1,
        Tp1PowerSupply,
        AuxiliaryPowerSupply,
        Modbus,
        SpaceLYnk,
        Unconfigurable,
        Virtual,
        CBus
    }
}
