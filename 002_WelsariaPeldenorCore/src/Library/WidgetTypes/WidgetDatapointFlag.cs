namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{
    /// <summary>
    ///     SABRE interprète le datapoint selon sa Direction.
    ///     Il faut alors associer au flag correspondant l'icone correspondante
    /// </summary>
    public enum WidgetDatapointFlag
    {
        /// <summary>
        /// Zero: the flag is not set (a widget datapoint needs one, see its validation).
        /// </summary>
        UnSet = 0,
        /// <summary>
        /// Only input and output are distinguished here, unlike the datapoint flags.
        /// </summary>
        I = 1,
        O = 2
    }
}
