/*
 * Reads one language's localized strings for a channel type from XML. It takes the presetsLabel
 * attribute of the root element, then walks the child elements. For each subunit, datapoint,
 * parameter, section, preset or widget group element, it finds the item of that kind in the
 * channel type whose Id equals the element's id attribute. It hands that item a reader limited to
 * the element so the item loads its own localization. Elements with any other name are passed
 * over.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes.L10N
{
    public class ChannelTypeL10N : AbstractL10N
    {
        public const string PRESETS_LABEL = "presetsLabel";

        private const string EL_DATAPOINT = "datapoint";
        private const string EL_SUBUNIT = "subunit";
        private const string EL_PARAMETER = "parameter";
        private const string EL_SECTION = "section";
        private const string EL_PRESET = "preset";
        private const string EL_WIDGET_GROUP = "widgetGroup";

        private const string AT_ID = "id";

        public ChannelTypeL10N() : base()
        {
        }

        public ChannelTypeL10N(AbstractL10N source) : base(source)
        {
        }

        public void Read(string lang, XmlReader reader, ChannelType ft)
        {
            // Disposing here closes the reader the caller passed in, so the caller cannot use it
            // after Read returns.
            using (reader)
            {
                // Moves onto the root element so the attribute read below is taken from it and not
                // from a declaration or whitespace node.
                reader.MoveToContent();
                // Read attributes
                ReadAttribute(reader, PRESETS_LABEL);

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_SUBUNIT:
                                // First throws when no item has the element's id, so a
                                // localization file naming an item the channel type lacks aborts
                                // the whole read. ReadSubtree limits the item's reader to this
                                // element; Subunit.ReadL10N hands it to SubunitL10N.Read, which
                                // disposes it.
                                ft.Subunits.First(i => i.Id == reader.GetAttribute(AT_ID)).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case EL_DATAPOINT:
                                ft.Datapoints.First(i => i.Id == reader.GetAttribute(AT_ID)).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case EL_PARAMETER:
                                ft.Parameters.First(i => i.Id == reader.GetAttribute(AT_ID)).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case EL_SECTION:
                                // Sections are matched against AllSections, not a list named like
                                // the other kinds.
                                ft.AllSections.First(i => i.Id == reader.GetAttribute(AT_ID)).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case EL_PRESET:
                                ft.Presets.First(i => i.Id == reader.GetAttribute(AT_ID)).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case EL_WIDGET_GROUP:
                                ft.WidgetGroups.First(i => i.Id == reader.GetAttribute(AT_ID)).ReadL10N(lang, reader.ReadSubtree());
                                break;
                        }
                    }
                }
            }
        }
    }
}
