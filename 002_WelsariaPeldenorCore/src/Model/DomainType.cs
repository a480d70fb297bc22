namespace Welsaria.Peldenor.Core.Model
{
    public enum DomainType
    {
        /// <summary>
        /// Ordered from the largest domain to the smallest, ending at the panel.
        /// </summary>
        Building = 1,
        Floor,
        Zone,
        SubZone,
        Panel
    }
}
