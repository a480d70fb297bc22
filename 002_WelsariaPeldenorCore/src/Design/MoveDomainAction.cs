using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Tells where a dragged function or device lands relative to the source; None rejects the
    /// drop.
    /// </summary>
    internal enum MoveDomainAction
    {
        // No action (this is not a valid target)
        None,

        // Make the target function or device child of the source one
        Child,

        // Make the target function or device sibling of the source one
        Sibling
    }
}
