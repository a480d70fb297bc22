/*
 * Receives notice of a channel's deactivation and of each computation's completion or
 * cancellation.
 */
using System.Windows;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Design
{
    public interface IActivationObserver
    {
        bool FunctionDeactivated(Channel func);
        void ComputationPerformed();
        void ComputationCancelled();
    }
}
