using System;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    ///     Statut de validation savec la base XML
    /// </summary>
    [System.Flags]
    public enum FunctionState
    {
        /// <summary>
        /// Flags enum whose states are distinct bits and can be tested with HasFlag.
        /// </summary>
        Untested = 1,
        Invalid = 2,
        Validated = 4
    }
}
