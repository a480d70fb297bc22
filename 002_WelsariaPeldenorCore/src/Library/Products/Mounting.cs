namespace Welsaria.Peldenor.Core.Library.Products
{
    /// <summary>
    /// FONDAMENTAL
    /// Only values used in Library.Parser.FindOffset()
    /// </summary>
    public enum Mounting
    {
        /// <summary>
        /// Starts at 1, so an unset zero matches no mounting.
        /// </summary>
        Ambient = 1,
        DIN
    }
}
