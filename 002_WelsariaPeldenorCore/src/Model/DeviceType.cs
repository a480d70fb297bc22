namespace Welsaria.Peldenor.Core.Model
{
    public enum DeviceType
    {
        /// <summary>
        /// Starts at 1; same values as ProductType and FunctionType.
        /// </summary>
        Bus = 1,
        Power,
        Schematic
    }

}
