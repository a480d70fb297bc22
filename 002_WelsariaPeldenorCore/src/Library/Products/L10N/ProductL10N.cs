/*
 * Reads a product's localization from XML. The presets label and short label come from the root
 * element's attributes. Every start element below the root is then scanned. For each known kind,
 * the product's object with the matching id is found and given a subtree reader, so it reads its
 * own localization for the given language. Unknown elements are skipped.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.L10N
{
    //**********************************************************************
    /// <summary>
    /// Class ready to edit localization information for a product.
    /// </summary>
    public class ProductL10N : AbstractL10N
    {
        //------------------------------------------------------------------
        #region Class attributes

        public const string PRESETS_LABEL = "presetsLabel";

        #endregion Class attributes

        /// <summary>
        /// Creates a new localization object.
        /// </summary>
        public ProductL10N()
        {
        }

        /// <summary>
        /// Clones the source.
        /// </summary>
        public ProductL10N(AbstractL10N source) : base(source)
        {
        }

        /// <summary>
        /// Reads localization information for a product from the given XML.
        /// </summary>
        /// <param name="reader"></param>
        public void Read(string lang, XmlReader reader, Product prod)
        {
            // The using block disposes the caller's reader when reading ends, so the caller must
            // not use it afterwards.
            using (reader)
            {
                // MoveToContent skips the declaration and whitespace, so the two attribute reads
                // below act on the root element.
                reader.MoveToContent();
                ReadAttribute(reader, PRESETS_LABEL);
                ReadAttribute(reader, SHORT_LABEL);
                // Read walks all nodes in document order. Once a subtree reader is done, the outer
                // reader sits on that element's end, so the next Read moves past it.
                while (reader.Read())
                    if (reader.IsStartElement())
                        switch (reader.LocalName)
                        {
                            case "reference":
                                // First throws InvalidOperationException if no reference has the
                                // element's id, which aborts the whole read. Every case below
                                // behaves the same way.
                                prod.References.First(i => i.Id == reader.GetAttribute("id")).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case "catalogEntry":
                                prod.CatalogEntries.First(i => i.Id == reader.GetAttribute("id")).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case "channel":
                                prod.Channels.First(i => i.Id == reader.GetAttribute("id")).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case "parameter":
                                prod.Parameters.First(i => i.Id == reader.GetAttribute("id")).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case "section":
                                prod.AllSections.First(i => i.Id == reader.GetAttribute("id")).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case "preset":
                                prod.Presets.First(i => i.Id == reader.GetAttribute("id")).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case "widgetGroup":
                                prod.WidgetGroups.First(i => i.Id == reader.GetAttribute("id")).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case "instruction":
                                prod.Instructions.First(i => i.Id == reader.GetAttribute("id")).ReadL10N(lang, reader.ReadSubtree());
                                // Any other element name falls through the switch and is skipped
                                // without error.
                                break;
                        }
            }
        }
    }
}
