/*
 * Wraps an exception as event data. Inheriting HandledEventArgs gives listeners a settable Handled
 * flag, which Tracer's own code never reads.
 */
namespace Peldenor.Core.Diagnostics
{
    using System;
    using System.ComponentModel;

    public class TracerUnhandledExceptionEventArgs : HandledEventArgs
    {
        private readonly Exception _exception;
        public Exception Exception {
            get { return _exception; }
        }

        public TracerUnhandledExceptionEventArgs(Exception exception) {
            _exception = exception;
        }
    }
}
