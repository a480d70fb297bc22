using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    /// <summary>
    ///     Direction d'un sous-bloc fonctionnel
    /// </summary>
    public enum SubunitDirection
    {
        /// <summary>
        /// Zero: the direction is not set (a subunit needs one, see Subunit's validation).
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// Values start at 1, so zero stands for an unset direction.
        /// </summary>
        Input = 1,
        Output = 2,
        Neutral = 3
    }
}
