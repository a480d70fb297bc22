namespace Welsaria.Peldenor.Core.Model
{
    internal interface IKnxPhysicalDevice
    {
        /// <summary>
        /// Identifier of the line holding the device; Line returns the line object itself.
        /// </summary>
        int LineId { get; }
        Line Line { get; }

        /// <summary>
        ///     Segment number where the device is located
        /// </summary>
        int Segment { get; }
    }
}
