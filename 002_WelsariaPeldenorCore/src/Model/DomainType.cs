namespace Welsaria.Peldenor.Core.Model
{
    public enum DomainType
    {
        /// <summary>
        /// No domain type: what GetChildType gives for a domain that can take no child.
        /// </summary>
        None = 0,
        /// <summary>
        /// Ordered from the largest domain to the smallest, ending at the panel.
        /// </summary>
        Building = 1,
        Floor,
        Zone,
        SubZone,
        Panel,
        /// <summary>
        /// A room. No domain designer creates one; the ETS project generator maps it to no
        /// building part of its own.
        /// </summary>
        Room
    }
}
