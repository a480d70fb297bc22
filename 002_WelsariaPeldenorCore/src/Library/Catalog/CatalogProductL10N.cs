using Welsaria.Peldenor.Core.Library.Products;
using System;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Catalog
{
    /// <summary>
    /// Represents localized string for catalog products.
    /// </summary>
    /// <seealso cref="AbstractL10N" />
    public class CatalogProductL10N : AbstractL10N
    {
        private const string AT_ID = "id";

        private const string EL_DESCRIPTION = "description";

        /// <summary>
        /// Constructor
        /// </summary>
        public CatalogProductL10N() : base()
        {
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="source">the source to copy</param>
        public CatalogProductL10N(AbstractL10N source) : base(source)
        {
        }

        /// <summary>
        /// Reads specified catalog product from starting element.
        /// </summary>
        /// <param name="lang">the localization language</param>
        /// <param name="reader">the XML reader positioned on "catalog-product" tag</param>
        /// <param name="prod">the catalog product</param>
        public void Read(String lang, XmlReader reader, CatalogProduct prod)
        {
            // Disposes the passed subtree reader.
            using (reader)
            {
                reader.MoveToContent();
                base.ReadAttribute(reader, LABEL);
                base.ReadAttribute(reader, "presetsLabel");
                base.ReadAttribute(reader, SHORT_LABEL);
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_DESCRIPTION:
                                // An empty description element has no text node to read, so it is
                                // skipped and DESC is left unchanged.
                                if (reader.IsEmptyElement)
                                {
                                    continue;
                                }
                                // Steps onto the first node inside description, which is expected
                                // to be its text. That node's value becomes the description.
                                reader.Read();
                                string desc = reader.Value;
                                this[DESC] = desc;
                                break;
                            case "reference":
                                // References must already be loaded on the product. First throws
                                // when none has this id.
                                ProductReference catref = prod.References.First(
                                    i => i.Id == reader.GetAttribute(AT_ID));
                                catref.ReadL10N(lang, reader.ReadSubtree());
                                break;
                        }
                    }
                }
            }
        }
    }
}
