using System;
using System.Windows;
using Welsaria.Peldenor.Core.Library;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    ///     Line Coupler or repeater types used for ETS import 
    /// </summary>
    public enum LineCouplerType
    {
        /// <summary>
        ///     Used for ETS 5 only
        /// </summary>
        Repeater = 0,
        /// <summary>
        ///     Used for ETS 5 only
        /// </summary>
        LineCoupler = 1,
        /// <summary>
        ///     Type is not set in ETS
        /// </summary>
        Unknown
    }
}
