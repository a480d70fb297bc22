/*
 * Lets a product category accept a product category visitor.
 */
using Welsaria.Peldenor.Core.Library.ParameterTypes;

namespace Welsaria.Peldenor.Core.Library.ProductCategories
{
    public interface IProductCategoryVisitable
    {
        void Accept(IProductCategoryVisitor visitor);
    }
}
