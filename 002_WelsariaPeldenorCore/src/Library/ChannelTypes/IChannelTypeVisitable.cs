namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    /// <summary>
    /// Visitable channel type elements
    /// </summary>
    public interface IChannelTypeVisitable
    {
        /// <summary>
        /// Double dispatch entry point; each channel type element calls the matching Visit
        /// overload.
        /// </summary>
        void Accept(IChannelTypeVisitor visitor);
    }
}
