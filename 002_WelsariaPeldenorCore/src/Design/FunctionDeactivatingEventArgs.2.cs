using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;
using System;
using System.Runtime.CompilerServices;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Raised before a function is deactivated; a handler sets CancelProcessing to true to stop the
    /// deactivation.
    /// </summary>
    public class FunctionDeactivatingEventArgs : EventArgs
    {
        /// <summary>Gets or sets the function associated with this event.</summary>
        public IFunction Function { get; private set; }

        /// <summary>Indicates if processing triggered by this event should
        /// be cancelled.</summary>
        public bool CancelProcessing { get; set; }

        internal FunctionDeactivatingEventArgs(IFunction func)
        {
            Function = func;
            // Defaults to false, so processing continues unless a handler opts out.
            CancelProcessing = false;
        }
    }
}
