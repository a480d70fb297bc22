namespace Welsaria.Peldenor.Core.Model
{
    public enum FunctionType
    {
        /// <summary>
        /// Starts at 1; same values as DeviceType and ProductType.
        /// </summary>
        Bus = 1,
        Power,
        Schematic
    }
}
