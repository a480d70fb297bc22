/*
 * Kind of catalog product: bus, power or schematic, numbered from 1.
 */
namespace Welsaria.Peldenor.Core.Library.Products
{
    public enum ProductType
    {
        Bus = 1,
        Power,
        Schematic
    }
}
