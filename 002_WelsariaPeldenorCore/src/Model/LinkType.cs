using System;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    ///     Type du lien détecté dans l'install
    /// </summary>
    public enum LinkType
    {
        /// <summary>
        /// Starts at 1, so zero matches no link type.
        /// </summary>
        Normal = 1,
        Functional,
        Scene,
        /// <summary>
        /// Application link. No code creates one; DeleteEmptyLink never sweeps such a link.
        /// </summary>
        App
    }
}
