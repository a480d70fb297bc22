using System;

namespace Peldenor.Core.Diagnostics
{
    /// <summary>
    /// Specifies the items that are included in the 'stamp' that is written out
    /// with each diagnostic message.
    /// </summary>
    [Flags]
    public enum TracerStampItems
    {
        /// <summary>
        /// Indicates no stamp items - a stamp is not written.
        /// </summary>
        None = 0,

        /// <summary>
        /// Indicates that current process id should be included in the stamp.
        /// </summary>
        ProcessID = 1,

        /// <summary>
        /// Indicates that name of the trace source should be included in the stamp.
        /// </summary>
        Source = 2,

        /// <summary>
        /// Indicates that name of the method where the trace has been called should be
        /// included in the stamp.
        /// </summary>
        Caller = 4,

        /// <summary>
        /// Indicates that current time should be included in the stamp.
        /// </summary>
        Time = 8
    }
}
