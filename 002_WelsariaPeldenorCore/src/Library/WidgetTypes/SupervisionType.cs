namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{
    public enum SupervisionType
    {
        /// <summary>
        /// Zero: no specific supervision type. As an argument it selects every supervision type;
        /// on a widget type or group it means "not set". NONE, Undefined and Unknown are other
        /// names of this value.
        /// None comes last so that ToString gives "None" under Mono, which names an aliased value
        /// after its last member.
        /// </summary>
        NONE = 0,
        Undefined = 0,
        Unknown = 0,
        None = 0,
        /// <summary>
        /// Starts at 1, so a zero argument selects no specific supervision type.
        /// </summary>
        Standard = 1,
        Validation,
        Scene,
        StructuredAddressing
    }
}
