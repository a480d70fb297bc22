using Welsaria.Peldenor.Core.Model;
using System;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Event args for the function deactivating.
    /// </summary>
    public class FunctionDeactivatingEventArgs : EventArgs
    {
        /// <summary>
        /// IFunction that is being deactivated.
        /// </summary>
        public IFunction Function { get; private set; }

        /// <summary>
        /// Should be set to true if the deactivation must be
        /// canceled.
        /// </summary>
        public bool CancelProcessing { get; set; }

        /// <summary>
        /// Internal constructor.
        /// </summary>
        /// <param name="func"></param>
        internal FunctionDeactivatingEventArgs(IFunction func)
        {
            Function = func;
            // Deactivation goes ahead unless a handler sets this to true. All handlers share this
            // instance, so a later handler can set it back to false.
            CancelProcessing = false;
        }
    }
}
