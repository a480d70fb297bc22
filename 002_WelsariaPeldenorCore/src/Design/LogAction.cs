using Welsaria.Peldenor.Core;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    ///     Actions possibles sur les liens
    /// </summary>
    internal enum LogAction
    {
        /// <summary>
        /// Starts at 1, so a stored zero matches no defined link action.
        /// </summary>
        LinkUpdated = 1
    }
}
