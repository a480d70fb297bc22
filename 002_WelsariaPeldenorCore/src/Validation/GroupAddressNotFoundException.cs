using System;

namespace Welsaria.Peldenor.Core.Validation
{
    /// <summary>
    /// Thrown when a group address is needed but not found.
    /// </summary>
    [Serializable]
    public class GroupAddressNotFoundException : Exception
    {
        /// <summary>
        /// Carries no message or inner exception; only the type identifies the failure.
        /// </summary>
        public GroupAddressNotFoundException() : base() { }
    }
}
