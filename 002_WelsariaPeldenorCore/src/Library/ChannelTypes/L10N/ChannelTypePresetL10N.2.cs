/*
 * Holds a preset's localized strings; Read takes only the label attribute of the fragment's root
 * element and disposes the reader given to it.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes.L10N
{
    public class ChannelTypePresetL10N : AbstractL10N
    {
        public ChannelTypePresetL10N() { }

        public ChannelTypePresetL10N(AbstractL10N source) : base(source) { }

        public void Read(string lang, XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                ReadAttribute(reader, LABEL);
            }
        }
    }
}
