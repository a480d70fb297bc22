/*
 * Reads one language's preset label attribute and, when present, the text of its first description
 * descendant from an XML element into the inherited localized values.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.L10N
{
    public class ProductPresetL10N : AbstractL10N
    {
        #region Constructors

        public ProductPresetL10N()
        {
        }

        public ProductPresetL10N(AbstractL10N source)
            : base(source)
        {
        }

        #endregion

        #region Read

        public void Read(string lang, XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();

                // Label
                ReadAttribute(reader, LABEL);

                reader.ReadToDescendant(EL_DESC);
                // Guards the content read so that an element without a description leaves DESC
                // unset.
                if (reader.IsStartElement() && reader.LocalName == EL_DESC)
                {
                    // Desc
                    this[DESC] = reader.ReadElementContentAsString();
                }
            }
        }

        #endregion
    }
}
