/*
 * Reads one language's URL and color attributes for a product reference from the current XML
 * element into the inherited localized values, using the keys defined here.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.L10N
{
    public class ProductReferenceL10N : AbstractL10N
    {
        #region Constants

        public const string URL = "url";
        public const string COLOR = "color";

        #endregion

        #region Constructors

        public ProductReferenceL10N()
        {
        }

        public ProductReferenceL10N(AbstractL10N source)
            : base(source)
        {
        }

        #endregion

        #region Read

        public void Read(string lang, XmlReader reader, ProductReference prod)
        {
            // Disposing the reader on return means callers hand over a reader, such as a subtree,
            // that they no longer need.
            using (reader)
            {
                reader.MoveToContent();

                // URL
                ReadAttribute(reader, URL);

                // Color
                ReadAttribute(reader, COLOR);
            }
        }

        #endregion
    }
}
