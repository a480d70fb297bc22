/*
 * Lets a product element accept a product visitor.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;

namespace Welsaria.Peldenor.Core.Library.Products
{
    public interface IProductVisitable
    {
        void Accept(IProductVisitor visitor);
    }
}
