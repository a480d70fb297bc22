/*
 * Reads a channel type's localized data for one language, starting with the presetsLabel attribute
 * of the root element. Each subunit, datapoint, parameter, section, preset or widget group element
 * follows, and its subtree is handed to ReadL10N on the item of the channel type with the same id.
 * Element names not listed in the switch are passed over by the loop, and the reader given in is
 * disposed when Read ends.
 */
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

        public ChannelTypeL10N(){}

        public ChannelTypeL10N(AbstractL10N source) : base(source){ }

        public void Read(string lang, XmlReader reader, ChannelType ft)
        {
            using (reader)
            {
                reader.MoveToContent();
                ReadAttribute(reader, PRESETS_LABEL);
                // Read visits every node of the fragment, and IsStartElement narrows the work to
                // element starts.
                while (reader.Read())
                    if (reader.IsStartElement())
                        switch (reader.LocalName)
                        {
                            // Each case looks items up by the id attribute with First, which
                            // throws when the channel type has no such item. A localization file
                            // may therefore name only items that already exist in the channel
                            // type.
                            case EL_SUBUNIT:
                                ft.Subunits.First(i => i.Id == reader.GetAttribute(AT_ID)).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case EL_DATAPOINT:
                                ft.Datapoints.First(i => i.Id == reader.GetAttribute(AT_ID)).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            case EL_PARAMETER:
                                ft.Parameters.First(i => i.Id == reader.GetAttribute(AT_ID)).ReadL10N(lang, reader.ReadSubtree());
                                break;
                            // Sections are matched against ft.AllSections rather than a collection
                            // named after the element.
                            case EL_SECTION:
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
