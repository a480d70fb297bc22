/*
 * Reads one product's localized strings for a language from an XML fragment. The label,
 * presetsLabel and short label come from the root element's attributes and the description from
 * its element's text. Each reference element is passed to the product reference with the same id.
 */
using System;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Catalog
{
    public class CatalogProductL10N : AbstractL10N
    {
        private const String AT_ID = "id";

        private const String EL_DESCRIPTION = "description";

        private const String EL_REFERENCE = "reference";

        public CatalogProductL10N(){}

        public CatalogProductL10N(AbstractL10N source) : base(source)
	    {}

        public void Read(String lang, XmlReader reader, CatalogProduct prod)
        {
            // The reader is disposed at the end, so the caller must pass one it will not reuse,
            // such as a subtree reader.
            using (reader)
            {
                reader.MoveToContent();
                ReadAttribute(reader, LABEL);
                ReadAttribute(reader, "presetsLabel");
                ReadAttribute(reader, SHORT_LABEL);

                while (reader.Read())
                    if (reader.IsStartElement())
                    {
                        String type = reader.LocalName;
                        switch (type)
                        {
                            case EL_DESCRIPTION:
                                // A self-closing description has no text node to read, so it is
                                // skipped and DESC is not assigned.
                                if (reader.IsEmptyElement)
                                    continue;
                                reader.Read();
                                this[DESC] = reader.Value;
                                break;
                            case EL_REFERENCE:
                                // First throws if the product has no reference with this id, and
                                // Read does not catch it.
                                Welsaria.Peldenor.Core.Library.Products.ProductReference pp = prod.References.First(i => i.Id == reader.GetAttribute(AT_ID));
                                pp.ReadL10N(lang, reader.ReadSubtree());
                                break;
                        }
                    }
            }
        }
    }
}
