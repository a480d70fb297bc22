/*
 * Combinable flags: Floor | Building gives 3; None (0) sets no flag.
 */
namespace Welsaria.Peldenor.Core.Model
{
    [System.Flags]
    public enum FunctionInvariance
    {
        None = 0,
        Floor = 1,
        Building = 2,
        Installation = 4
    }
}
