namespace Welsaria.Peldenor.Core.Library
{
    /// <summary>
    ///     Locking capacity interface
    /// </summary>
    internal interface ILockable
    {
        /// <summary>
        ///     Locking status flag
        /// </summary>
        bool IsLocked { get; set; }

        /// <summary>
        ///     Revision locking status flag
        /// </summary>
        bool IsRevisionLocked { get; set; }
    }
}
