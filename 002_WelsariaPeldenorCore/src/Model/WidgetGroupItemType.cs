namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Type d'élément appartenant à une éditeur groupe widget
    /// </summary>
    public enum WidgetGroupItemType
    {
        /// <summary>
        /// Starts at 1; zero matches no item type.
        /// </summary>
        BusDevice = 1,
        BusFunction,
        PowerDevice
    }
}
