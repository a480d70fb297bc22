using System;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ProductCategories.L10N
{
    /// <summary>
    /// Represents localized string for product categories.
    /// </summary>
    /// <seealso cref="AbstractL10N" />
    public class ProductCategoryL10N : AbstractL10N
    {
        private const string AT_ID = "id";
        private const string EL_CATEGORY = "category";

        /// <summary>
        /// Constructor
        /// </summary>
        public ProductCategoryL10N() : base()
        {
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="source">the source to copy</param>
        public ProductCategoryL10N(AbstractL10N source) : base(source)
        {
        }

        /// <summary>
        /// Reads specified product category from starting element.
        /// </summary>
        /// <param name="lang">the localization language</param>
        /// <param name="reader">the XML reader positioned on "category" tag</param>
        /// <param name="cat">the product category</param>
        public void Read(String lang, XmlReader reader, ProductCategory cat)
        {
            // Disposes the passed reader, which must be a ReadSubtree reader positioned before the
            // category element.
            using (reader)
            {
                reader.MoveToContent();
                base.ReadAttribute(reader, LABEL);
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_CATEGORY:
                                // Only direct sub-categories are searched, matching the nesting
                                // written by WriteL10N. First throws when the id is unknown, which
                                // aborts the whole localization read.
                                ProductCategory subCat = cat.SubCategories.First(c => c.Id == reader.GetAttribute(AT_ID));
                                subCat.ReadL10N(lang, reader.ReadSubtree());
                                break;
                        }
                    }
                }
            }
        }
    }
}
