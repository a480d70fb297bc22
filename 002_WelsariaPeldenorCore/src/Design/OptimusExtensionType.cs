namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    ///     Kind of an Optimus extension module, read from the tags of its catalog product
    ///     (see OptimusDesigner.GetExtensionType)
    /// </summary>
    public enum OptimusExtensionType
    {
        /// <summary>
        /// Zero: the product is no Optimus extension (it carries neither extension tag).
        /// </summary>
        None = 0,
        /// <summary>
        /// Switching extension, supported by a switching master.
        /// </summary>
        Switch,
        /// <summary>
        /// Dimming extension, supported by a dimming master.
        /// </summary>
        Dim
    }
}
