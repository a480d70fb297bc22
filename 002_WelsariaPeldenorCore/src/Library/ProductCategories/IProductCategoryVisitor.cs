/*
 * Visitor contract with one overload, for product categories.
 */
namespace Welsaria.Peldenor.Core.Library.ProductCategories
{
    public interface IProductCategoryVisitor
    {
        void Visit(ProductCategory sub);
    }
}
