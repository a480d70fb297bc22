using System;

namespace Peldenor.Core
{
    /// <summary>
    /// Handlers set Handled to mark the error as dealt with.
    /// </summary>
    public class UnhandledErrorEventArgs : System.ComponentModel.HandledEventArgs
    {
        // Holds error.
        private readonly Exception _error;

        /// <summary>
        /// Gets error that causes current event to occur.
        /// </summary>
        public Exception Error
        {
            get { return _error; }
        }

        public UnhandledErrorEventArgs(Exception ex)
        {
            _error = ex;
        }
    }
}
