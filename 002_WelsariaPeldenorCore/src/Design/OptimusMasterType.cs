namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    ///     Kind of an Optimus master device, read from the tags of its catalog product
    ///     (see OptimusDesigner.GetMasterType)
    /// </summary>
    public enum OptimusMasterType
    {
        /// <summary>
        /// Zero: the product is no Optimus master (it carries neither master tag).
        /// </summary>
        None = 0,
        /// <summary>
        /// Switching master: its channels switch loads, blinds or shutters.
        /// </summary>
        Switch,
        /// <summary>
        /// Dimming master.
        /// </summary>
        Dim
    }
}
