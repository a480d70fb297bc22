namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{
    public enum SupervisionType
    {
        /// <summary>
        /// Starts at 1, so a zero argument selects no specific supervision type.
        /// </summary>
        Standard = 1,
        Validation,
        Scene,
        StructuredAddressing
    }
}
