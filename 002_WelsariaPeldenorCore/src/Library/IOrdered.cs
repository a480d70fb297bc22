namespace Welsaria.Peldenor.Core.Library
{
    /// <summary>
    ///     Mark an object as having an order for display purpose
    /// </summary>
    public interface IOrdered
    {
        /// <summary>
        /// Display order only; lower values are shown first when items are sorted by it.
        /// </summary>
        int Order { get; set; }
    }
}
