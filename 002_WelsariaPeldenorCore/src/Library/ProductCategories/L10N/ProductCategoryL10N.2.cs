using System;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ProductCategories.L10N
{
    /// <summary>
    /// The data carrier for localized strings for a product category and its subs
    /// </summary>
    public class ProductCategoryL10N : AbstractL10N
    {
        // attribute tags
        private const String AT_ID = "id";

        // element tags
        private const String EL_CATEGORY = "category";

        /// <summary>
        /// Constructor
        /// </summary>
        public ProductCategoryL10N(){}

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="source">the data carrier to copy from</param>
        public ProductCategoryL10N(AbstractL10N source) : base(source)
	    {}

        /// <summary>
        /// Read localization from a localized library file, reads from a product category
        /// location within the library
        /// </summary>
        /// <param name="lang">the locale</param>
        /// <param name="reader">the reader, positioned on the element holding the localization data</param>
        /// <param name="cat">the product category to localize</param>
        public void Read(String lang, XmlReader reader, ProductCategory cat)
        {
            using (reader)
            {
                reader.MoveToContent();
                // The label is read from the category element itself.
                ReadAttribute(reader, LABEL);

                while(reader.Read())
                    if (reader.IsStartElement())
                    {
                        String type = reader.LocalName;
                        switch(type)
                        {
                            case EL_CATEGORY:
                                // Nested category elements are matched among the direct
                                // subcategories by id, and First throws when none matches. The
                                // child then reads its own subtree, so deeper levels are handled
                                // recursively.
                                ProductCategory child = cat.SubCategories.First(c => c.Id == reader.GetAttribute(AT_ID));
                                child.ReadL10N(lang, reader.ReadSubtree());
                                break;
                        }
                    }
            }
        }
    }
}
