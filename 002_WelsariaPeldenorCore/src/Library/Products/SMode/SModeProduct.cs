/*
 * Adds an S-Mode extension to a product on top of EtsProduct, supplying its own path and extension
 * type name but no extra attributes. Catalog reading and writing fall back to the same empty
 * attribute handlers.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.SMode
{
  public class SModeProduct : EtsProduct
  {
    public const string EXT_TYPE = "SModeProductExtension";

    public override string Path
    {
      get { return Product.Path + "/smode"; }
    }

    protected override string ExtensionType
    {
      get { return EXT_TYPE; }
    }

    internal SModeProduct()
    { }

    public SModeProduct(Product prod) : base(prod)
    {
    }

    protected override void Clone(EtsProduct source)
    {
    }

    public override void Accept(IProductVisitor visitor)
    {
      // The base class's children are visited only when Visit returns true for this product.
      if (visitor.Visit(this))
      {
        base.Accept(visitor);
      }
    }

    protected override void ReadAttributes(XmlReader reader)
    {
    }

    protected override void WriteAttributes(XmlWriter writer)
    {
    }

    protected override void ReadCatalogAttributes(XmlReader reader)
    {
      ReadAttributes(reader);
    }

    protected override void WriteCatalogAttributes(XmlWriter writer)
    {
      WriteAttributes(writer);
    }
  }
}
