namespace Welsaria.Peldenor.Core.Library.Products.AuxiliaryPowerSupply
{
    public enum AuxiliaryPowerSupplyType
    {
        /// <summary>
        /// Zero: no supply type. On a product it counts as unset; as the type a device requires
        /// (All) it means that a supply of any type will do.
        /// None comes last so that ToString gives "None" under Mono, which names an aliased value
        /// after its last member.
        /// </summary>
        All = 0,
        None = 0,
        /// <summary>
        /// The leading underscore is required because an identifier cannot start with a digit.
        /// </summary>
        _24VDC = 1,
        _24VAC = 2
    }
}
