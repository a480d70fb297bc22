namespace Welsaria.Peldenor.Core.Library.Products.AuxiliaryPowerSupply
{
    public enum AuxiliaryPowerSupplyType
    {
        /// <summary>
        /// The leading underscore is required because an identifier cannot start with a digit.
        /// </summary>
        _24VDC = 1
    }
}
